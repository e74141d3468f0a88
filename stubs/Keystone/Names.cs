// Stand-in for the settings kit (a plain stand-in): the engine's cameras found by name.
using UnityEngine;

namespace Keystone
{
    public static class Names
    {
        // The enabled camera whose GameObject has this name, or null; when none has it and
        // logMissing is true, a line says so.
        public static Camera CameraNamed(string name, bool logMissing)
        {
            foreach (Camera cam in Camera.allCameras)
            {
                if (Is(cam, name)) return cam;
            }
            if (logMissing) Kit.Log("Keystone", "no camera named " + name);
            return null;
        }

        // Whether the camera's GameObject has this name.
        public static bool Is(Camera cam, string name)
        {
            return cam.gameObject.name == name;
        }
    }
}
