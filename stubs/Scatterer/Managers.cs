// Stand-in for Scatterer, another add-on (it draws skies and seas): the manager of one world's sky
// and sea, and the sky, which draws with the sea's material. A plain stand-in holding only what
// Natural Ocean looks up by reflection.
using UnityEngine;

namespace Scatterer
{
    // One world's sky and sea; its sea is null while it has none.
    public class ProlandManager : MonoBehaviour
    {
        internal OceanNode oceanNode;
        internal CelestialBody parentCelestialBody;
        internal SkyNode skyNode;

        internal SkyNode GetSkyNode()
        {
            return skyNode;
        }
    }

    // A world's sky; it keeps the material of its manager's sea.
    public class SkyNode : MonoBehaviour
    {
        internal ProlandManager prolandManager;
        internal Material oceanMaterial;

        // Takes the material of the sea its manager holds now, or none when it holds no sea.
        internal void InitOceanMaterialUniforms()
        {
            OceanNode ocean = prolandManager.oceanNode;
            oceanMaterial = ocean != null ? ocean.m_oceanMaterial : null;
        }
    }
}
