// Stand-in for the settings kit (a plain stand-in): a mod's page of controls.
using System;
using System.Collections.Generic;

namespace Keystone
{
    public class Mod
    {
        private readonly List<Control> controls = new List<Control>();

        // The group given to the controls made from now on.
        private string group = "simple";

        internal Mod(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }
        public string Version { get; }

        // The page's controls, in the order they were made.
        public IReadOnlyList<Control> Controls
        {
            get { return controls; }
        }

        public Toggle Toggle(string key, string label, bool byDefault, string description)
        {
            Toggle toggle = new Toggle(key, group, byDefault);
            controls.Add(toggle);
            return toggle;
        }

        public Slider Slider(string key, string label, float byDefault, float min, float max, string unit, int decimals, string description)
        {
            Slider slider = new Slider(key, group, byDefault, min, max, decimals);
            controls.Add(slider);
            return slider;
        }

        // The controls made after this call are in the advanced group.
        public void Advanced()
        {
            group = "advanced";
        }

        // The controls made after this call are in the simple group.
        public void Simple()
        {
            group = "simple";
        }

        // Records what the kit's faster preset sets the control to.
        public void Faster(Control control, string value)
        {
            control.Faster = value;
        }

        // Sets the control with this key from text, as the page would.
        public void Set(string key, string value)
        {
            foreach (Control control in controls)
            {
                if (control.Key == key)
                {
                    control.Set(value);
                    return;
                }
            }
            throw new ArgumentException(Name + " has no control with the key \"" + key + "\"");
        }
    }
}
