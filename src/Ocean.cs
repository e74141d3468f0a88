/*
 * Registers a settings page of toggles and sliders with the kit and, each time Give is called,
 * hands slider values on to the wave, foam, sea and spray settings. Each slider has a remembered
 * last value that starts equal to its default, so a target field is written only after its slider
 * has moved away from that default. After making the controls, Setup runs two guarded steps: it
 * offers this sea's heights as the kit's water provider and passes the seaweed toggle to the
 * page's Faster. FlightReady tells whether flight is usable, with a short grace after the game
 * stops reporting it ready.
 */
using System;
using Keystone;
using UnityEngine;

namespace NaturalOcean
{
    // The player's side of the ocean: its page of controls in the settings kit, and what
    // they are handed on to.
    static class Ocean
    {
        public const string Version = "0.4.1";

        public static Keystone.Mod Page;
        public static Keystone.Toggle On, Others, Float, Weeds;
        public static Keystone.Slider Rough, Clear, Whitecaps, FoamClears, FoamRows,
                                     CrestCurl, CrestLip, SprayMuch, LightUnder, LensClimb;

        /// <summary>
        /// Each starting value equals its slider's default in Setup, so the defaults alone never
        /// overwrite the fields they feed.
        /// </summary>
        static float whiteWas = 1f, clearsWas = 1f, rowsWas = 1f, curlWas = 1f,
                     lipWas = 0.33f, sprayWas = 1f, raysWas = 1f, climbsWas = 2.2f;

        // The last frame the flight was ready: a few frames' grace after it stops being so.
        static int readyFrame = -100;

        sealed class SeaWater : IWater
        {
            public string Name
            {
                get { return "Natural Ocean"; }
            }

            public float HeightAt(Vector3d world)
            {
                return Sea.HeightAt(world);
            }
        }

        public static void Give(Waves waves)
        {
            // Whitecaps stays null until Setup has made the controls, so nothing is handed on
            // before then.
            if (Whitecaps == null) return;

            float white = (float)Whitecaps;

            // White goes to a Waves object when the slider has moved, or when a different Waves
            // object arrives and the value is not 1. A new object with the slider at 1 is left as
            // it is.
            if (waves != null && (white != whiteWas || (waves != whiteTo && white != 1f)))
            {
                waves.White = white;
                whiteWas = white;
                whiteTo = waves;
            }

            Set(FoamClears, ref clearsWas, ref Foam.Lasts);
            Set(FoamRows, ref rowsWas, ref Foam.Rows);
            Set(CrestCurl, ref curlWas, ref Sea.Curl);
            Set(CrestLip, ref lipWas, ref Sea.Lip);
            Set(SprayMuch, ref sprayWas, ref Spray.Much);
            Set(LightUnder, ref raysWas, ref Sea.Rays);

            float climb = (float)LensClimb;

            // A setting of 3 mm gives Sea.Climbs 0.003.
            if (climb != climbsWas)
            {
                Sea.Climbs = climb / 1000f; // the slider's number is millimetres, the sea's metres
                climbsWas = climb;
            }
        }

        static Waves whiteTo;

        // Hands a slider's value on only when it has changed.
        static void Set(Keystone.Slider slider, ref float was, ref float number)
        {
            // Comparing with was rather than with the target leaves a target changed elsewhere
            // alone until the slider itself moves.
            float v = (float)slider;

            if (v != was)
            {
                number = v;
                was = v;
            }
        }

        static void Fine(bool fine)
        {
            // Each call lives in a method of its own, not inlined, so that a kit lacking it
            // fails inside this guard.
            try
            {
                // Fine(true) is called before the group from Whitecaps to SprayMuch and before
                // LightUnder and LensClimb, and Fine(false) before Clear and before the last three
                // toggles. A failure here is swallowed, and the controls are still made.
                if (fine) Advanced(Page); else Simple(Page);
            }
            catch (Exception)
            {
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Advanced(Keystone.Mod page) { page.Advanced(); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Simple(Keystone.Mod page) { page.Simple(); }


        public static bool FlightReady
        {
            get
            {
                // Each ready frame is stored, so the grace below can be counted from it.
                if (FlightGlobals.ready) { readyFrame = Time.frameCount; return true; }

                Vessel v = FlightGlobals.ActiveVessel;

                // After ready drops, this stays true for five more frames while in flight with a
                // loaded active vessel that has a main body: if the last ready frame was 100, it
                // still passes at 105 and fails at 106. With readyFrame at -100 at the start,
                // there is no grace before the first ready frame.
                return HighLogic.LoadedSceneIsFlight
                    && Time.frameCount - readyFrame <= 5
                    && v != null && v.loaded && v.mainBody != null;
            }
        }

        public static void Setup()
        {
            // Registered once: the kit still holds this page.
            if (Page != null && Keystone.Kit.Find("Natural Ocean") == Page) return;

            Page = Keystone.Kit.Register("Natural Ocean", Version,
                "A sea of its own: waves raised by the wind the weather has, swell from elsewhere, foam where they break.");

            // The first control says what the whole thing is for: off, the sea is not this
            // mod's at all.
            On = Page.Toggle("on", "Natural Ocean", true, "Off: the sea as the game (or another mod) draws it.");

            Rough = Page.Slider("rough", "How rough", 1f, 0f, 2f, "x", 2,
                "The wind the sea is given, against the wind the weather has: 1 as it is; 0 a flat calm; 2 twice the wind (waves four times as high).");

            Fine(true);
            Whitecaps = Page.Slider("white", "How much of it breaks white", 1f, 0f, 3f, "x", 2,
                "How much of the sea is white with breaking water at a moment, against what the wind makes it: 1 as measured at sea; 0, none.");

            FoamClears = Page.Slider("foamclears", "How fast the foam clears in a gale", 1f, 0.25f, 3f, "x", 2,
                "How fast the last thin foam goes in a whole gale, against light airs. Less leaves more of a storm's sea pale: at 0.25 half to three quarters of it, where real seas (and 1) have about a tenth white at most.");

            FoamRows = Page.Slider("foamrows", "Foam drawn into rows", 1f, 0f, 2f, "x", 2,
                "How strongly the wind's rolls gather the foam into rows down the wind, in a strong wind: 0, none.");
            CrestCurl = Page.Slider("curl", "How far breaking crests go over", 1f, 0f, 1.5f, "x", 2,
                "How far a breaking crest curls over: 0, not at all.");
            CrestLip = Page.Slider("lip", "How big a breaking crest's lip is", 0.33f, 0.1f, 0.66f, "", 2,
                "How large the lip a breaking crest throws is, against how high that size of wave runs (the mean of its highest third).");
            SprayMuch = Page.Slider("spray", "How much spray", 1f, 0f, 3f, "x", 2,
                "Spray blown off the crests in a wind, and thrown off a hull going fast through the water: 1 as the wind and the speed have it; 0, none (and no splashes where things strike the water either).");

            Fine(false);
            Clear = Page.Slider("clear", "How clear the water is", 1f, 0.3f, 3f, "x", 2,
                "How far down the bottom can be seen: 1 clear coastal water, about twelve metres.");

            Fine(true);
            LightUnder = Page.Slider("rays", "Sunlight under the water", 1f, 0f, 2f, "x", 2,
                "With the camera under water, how much of the sun's light gathered by the waves shows: the lines of light on what is under water, and the shafts. 0, none.");

            LensClimb = Page.Slider("climbs", "How far the water climbs the camera's glass", 2.2f, 0.5f, 8f, " mm", 1,
                "With the camera half in the water, how far up its glass the water climbs at its edge: the dark thread along the line, two or three millimetres on a wet wall.");

            Fine(false);
            Float = Page.Toggle("float", "Craft ride the waves", true, "What floats is lifted and dropped by the waves that are drawn, and kerbals swim on them. Off: everything floats on a flat sea at the level the game knows, and the waves pass through it.");

            Weeds = Page.Toggle("weed", "Seaweed", true, "Grass and weed on the bottom where the water is one to eleven metres deep: plants near the camera, dark beds from afar.");

            Others = Page.Toggle("others", "Put other seas out of sight", true, "Where this sea is drawn, the game's own sea is not, and Scatterer's is drawn with nothing of it showing (Scatterer's settings are not touched; it goes on working its sea out, which costs a little: switching its sea off in Scatterer's own settings saves that).");

            // Provide and Faster are each guarded on their own, so a failure in one neither stops
            // the other nor undoes the controls already made.
            try
            {
                Provide();
            }
            catch (Exception)
            {
            }

            try
            {
                Faster();
            }
            catch (Exception)
            {
            }
        }

        static void Faster()
        {
            Page.Faster(Weeds, "False");
        }

        // Gives the kit this sea's water heights, unless another provider was given first.
        static void Provide()
        {
            // A provider that was set first is kept; this sea's heights come from Sea.HeightAt
            // through SeaWater.
            if (Keystone.Water.Provider == null)
                Keystone.Water.Provider = new SeaWater();
        }
    }
}
