// Stand-in for the settings kit (a plain stand-in): the controls on a mod's page.
using System;
using System.Globalization;

namespace Keystone
{
    public abstract class Control
    {
        protected Control(string key, string group)
        {
            Key = key;
            Group = group;
        }

        public string Key { get; }
        // "simple" or "advanced".
        public string Group { get; }
        // What the faster preset sets this control to, as text; null when the preset leaves it.
        public string Faster { get; internal set; }

        // The default and the present value, as text.
        public abstract string Default { get; }
        public abstract string Value { get; }

        // Sets the value from text.
        public abstract void Set(string text);
    }

    public class Toggle : Control
    {
        private readonly bool byDefault;
        private bool on;

        internal Toggle(string key, string group, bool byDefault)
            : base(key, group)
        {
            this.byDefault = byDefault;
            on = byDefault;
        }

        public override string Default
        {
            get { return byDefault.ToString(); }
        }

        public override string Value
        {
            get { return on.ToString(); }
        }

        // "true" or "false", in any case.
        public override void Set(string text)
        {
            on = bool.Parse(text);
        }

        public static explicit operator bool(Toggle toggle)
        {
            return toggle.on;
        }
    }

    public class Slider : Control
    {
        private readonly float byDefault;
        private float number;

        internal Slider(string key, string group, float byDefault, float min, float max, int decimals)
            : base(key, group)
        {
            Min = min;
            Max = max;
            Decimals = decimals;
            this.byDefault = byDefault;
            number = byDefault;
        }

        public float Min { get; }
        public float Max { get; }
        public int Decimals { get; }

        public override string Default
        {
            get { return Shown(byDefault); }
        }

        public override string Value
        {
            get { return Shown(number); }
        }

        // A number in invariant form ("2.5"), held to Min..Max.
        public override void Set(string text)
        {
            number = Math.Min(Math.Max(float.Parse(text, CultureInfo.InvariantCulture), Min), Max);
        }

        // The number with the slider's decimals, e.g. 0.33 with 2 decimals gives "0.33".
        private string Shown(float value)
        {
            return value.ToString("F" + Decimals, CultureInfo.InvariantCulture);
        }

        public static explicit operator float(Slider slider)
        {
            return slider.number;
        }
    }
}
