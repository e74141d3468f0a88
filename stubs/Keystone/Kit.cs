// Stand-in for the settings kit (a plain stand-in): the kit's register of mods and its log.
using System;
using System.Collections.Generic;

namespace Keystone
{
    public static class Kit
    {
        private static readonly Dictionary<string, Mod> mods = new Dictionary<string, Mod>();

        // Registers a mod's page under its name; a second registration of the name replaces the first.
        public static Mod Register(string name, string version, string description)
        {
            Mod mod = new Mod(name, version);
            mods[name] = mod;
            return mod;
        }

        // The page registered under the name, or null.
        public static Mod Find(string name)
        {
            Mod mod;
            return mods.TryGetValue(name, out mod) ? mod : null;
        }

        // One line on standard output, e.g. "[Keystone] Natural Ocean: the sea's shaders loaded".
        public static void Log(string mod, string text)
        {
            Console.WriteLine("[Keystone] " + mod + ": " + text);
        }
    }
}
