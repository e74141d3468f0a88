using UnityEngine;

namespace NaturalOcean
{
    // As the game starts, once: registers the mod's settings page and prepares the spray.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class OceanAtStart : MonoBehaviour
    {
        void Awake()
        {
            Ocean.Setup();
            Spray.Prepare();

            // The object exists only for this one call at startup.
            Destroy(gameObject);
        }
    }
}
