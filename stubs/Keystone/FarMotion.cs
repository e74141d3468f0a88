// Stand-in for the settings kit (a plain stand-in): where a mod hands over the far depth it keeps.
using UnityEngine;

namespace Keystone
{
    public static class FarMotion
    {
        // The far depth texture last handed over; null when none is.
        public static RenderTexture Kept { get; private set; }

        // Keeps the texture handed over (null clears it).
        public static void FarDepthKept(RenderTexture depths)
        {
            Kept = depths;
        }
    }
}
