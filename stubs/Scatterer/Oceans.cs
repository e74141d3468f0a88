// Stand-in for Scatterer, another add-on (it draws skies and seas): its sea, of two kinds, with
// foam on the crests or without. The sea is drawn with its material, set each frame to show fully,
// and draws its own view from under the water while its underwater mode is on. A plain stand-in
// holding only what Natural Ocean looks up by reflection and the frame it runs in.
using UnityEngine;

namespace Scatterer
{
    public abstract class OceanNode : MonoBehaviour
    {
        internal Material m_oceanMaterial;
        // Whether this sea draws its own view from under the water.
        internal bool underwaterMode = true;
        // Whether the camera is under this sea's water.
        internal bool isUnderwater;
        internal ProlandManager prolandManager;

        // Given its manager, the sea makes its material, fully showing.
        internal void Init(ProlandManager manager)
        {
            prolandManager = manager;
            // The engine's built-in shader stands in for the sea's own.
            m_oceanMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
            m_oceanMaterial.name = "Scatterer: " + GetType().Name;
            m_oceanMaterial.SetFloat("_PlanetOpacity", 1f);
        }

        // Each frame the sea is set to show fully again, before the cameras draw it.
        void Update()
        {
            m_oceanMaterial.SetFloat("_PlanetOpacity", 1f);
        }

        internal void toggleUnderwaterMode()
        {
            underwaterMode = !underwaterMode;
        }
    }

    // The sea without foam.
    public class OceanFFTgpu : OceanNode
    {
    }

    // The sea with foam on its crests.
    public class OceanWhiteCaps : OceanNode
    {
    }
}
