// Stand-in for Scatterer, another add-on (it draws skies and seas): the add-on itself, made by the
// game's loader on entering a flight, with its settings and its scaled-space camera. On starting it
// puts a manager for the home world, with its sky and its sea, on that camera. A plain stand-in
// holding only what Natural Ocean looks up by reflection and what the game's loader needs.
using UnityEngine;

namespace Scatterer
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class Scatterer : MonoBehaviour
    {
        public static Scatterer Instance { get; private set; }

        internal MainSettings mainSettings;
        internal Camera scaledSpaceCamera;

        void Awake()
        {
            Instance = this;
            mainSettings = new MainSettings();
            scaledSpaceCamera = ScaledCamera.Instance.cam;
        }

        // The home world's manager on the scaled-space camera: its sky, then its sea of the kind
        // the settings ask for, whose material the sky is then handed.
        void Start()
        {
            GameObject onCamera = scaledSpaceCamera.gameObject;
            ProlandManager manager = onCamera.AddComponent<ProlandManager>();
            manager.parentCelestialBody = FlightGlobals.GetHomeBody();
            manager.skyNode = onCamera.AddComponent<SkyNode>();
            manager.skyNode.prolandManager = manager;
            OceanNode node = (OceanNode)onCamera.AddComponent(mainSettings.oceanFoam ? typeof(OceanWhiteCaps) : typeof(OceanFFTgpu));
            manager.oceanNode = node;
            node.Init(manager);
            manager.GetSkyNode().InitOceanMaterialUniforms();
        }
    }

    // The add-on's settings: whether its sea has foam.
    internal class MainSettings
    {
        internal bool oceanFoam = true;
    }
}
