// One test for each job the add-on does, each a flight of the start's scene read as the start reads it.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;
using Xunit;

namespace NaturalOcean.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, never in parallel. That matters
    /// here because they share static state such as Sea.Report, Sea.SetTest and Flown.Page.
    /// </summary>
    [Collection("engine")]
    public sealed class Jobs
    {
        // The wave height the sea last reported, or -1 before it has reported one.
        static float Reported()
        {
            // The pattern is anchored at both ends and captures only the wave height. Wind and
            // swell may hold any numbers, but a report giving a reason instead of figures fails to
            // match.
            Match m = Regex.Match(Sea.Report, @"^The sea: wind [\d.]+ m/s, waves ([\d.]+) m \(the mean of the highest third\), swell [\d.]+ m every \d+ s\.$");
            // InvariantCulture keeps the dot in "1.4" a decimal point under any machine locale.
            // The -1 lets the waits below test Reported() > 0f.
            return m.Success ? float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : -1f;
        }

        /// <summary>
        /// True only when every top quad, and every sub-node of the first quad, has
        /// forceRenderingOff equal to hidden. Passing false checks that the game's own sea has been
        /// handed back.
        /// </summary>
        static bool StockHidden(Example.Flight flight, bool hidden)
        {
            return flight.StockSea.quads.Concat(flight.StockSea.quads[0].subNodes).All(q => q.meshRenderer.forceRenderingOff == hidden);
        }

        static int Spray()
        {
            // Sums the live particles of every system whose object name starts with the spray
            // prefix. It is a count at this moment, so it can fall as particles die.
            return UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Where(p => p.gameObject.name.StartsWith("Natural Ocean: spray")).Sum(p => p.particleCount);
        }

        [Fact]
        public void J01_PageOfControlsHandsItsValuesOn()
        {
            // The expected string pins each control's key, default and group in page order.
            // Adding, renaming or reordering a control breaks this line.
            Keystone.Mod page = Flown.Defaults();
            Assert.Equal("on=True simple, rough=1.00 simple, white=1.00 advanced, foamclears=1.00 advanced, foamrows=1.00 advanced, "
                + "curl=1.00 advanced, lip=0.33 advanced, spray=1.00 advanced, clear=1.00 simple, rays=1.00 advanced, climbs=2.2 advanced, "
                + "float=True simple, weed=True simple, others=True simple",
                string.Join(", ", page.Controls.Select(c => c.Key + "=" + c.Default + " " + c.Group)));
            Assert.Equal("False", page.Controls.Single(c => c.Key == "weed").Faster);
            // Each --set overrides a page value for this flight. The wait up to 100 steps ensures
            // the waves have been shown before anything is read.
            using (var f = new Flown("--set white=2 --set climbs=4 --set rough=0"))
            {
                Assert.True(f.RunUntil(() => Flown.Waves != null && Flown.Waves.ShownTime > 0, 100));
                f.Run(26);
                Assert.Equal(2f, Flown.Waves.White);
                // climbs=4 is expected back as 0.004, a thousandth of the page value. rough=0 is
                // expected to flatten the sea to a height of 0 and a report of wind 0.0 and waves
                // 0.0.
                Assert.Equal(0.004f, Sea.Climbs);
                Assert.Equal(0f, Flown.Waves.HeightNow);
                Assert.StartsWith("The sea: wind 0.0 m/s, waves 0.0 m", Sea.Report);
            }
        }

        [Fact]
        public void J02_SeaIsDrawnInFlight()
        {
            using (var f = new Flown("--wind 12"))
            {
                // Passing Sea.Report as the message makes a failed wait show whatever reason the
                // sea gave instead of waves.
                Assert.True(f.RunUntil(() => Reported() > 0f, 150), Sea.Report);
                // The wind must read exactly 12.0, and the swell period must have two digits
                // starting with 1, so 10 to 19 s.
                Assert.Matches(@"^The sea: wind 12\.0 m/s, waves \d+\.\d m \(the mean of the highest third\), swell \d\.\d m every 1\d s\.$", Sea.Report);
                Assert.True(Sea.Drawn);
                // InRange is inclusive: at least 4 rings and at most Surface.Rings.
                Assert.InRange(Flown.RingsDrawn, 4, Surface.Rings);
                Material sea = Flown.Sea;
                Assert.Equal(12f, sea.GetVector("_OceanWind").z);
                Assert.True(sea.GetVector("_OceanSun").w > 0.5f);
                Assert.Equal("Natural Ocean: moved", sea.GetTexture("_OceanMoved").name);
            }
        }

        [Fact]
        public void J03_SeaOffGivesItsReasonAndHandsTheSeaBack()
        {
            using (var f = new Flown())
            {
                // Both conditions are awaited together, so the later checks start from a drawn sea
                // with the game's own quads hidden.
                Assert.True(f.RunUntil(() => Sea.Drawn && StockHidden(f.Flight, true), 50));
                // At 70000 the sea is expected to stop within two steps, give its reason, show the
                // game's quads again and turn the stock underwater fog back on.
                f.Options.Height = 70000;
                f.Run(2);
                Assert.Equal("Too high for the sea to be drawn in waves.", Sea.Report);
                Assert.False(Sea.Drawn);
                Assert.Equal(0, Flown.RingsDrawn);
                Assert.True(StockHidden(f.Flight, false));
                Assert.True(f.Flight.Near.GetComponent<UnderwaterFog>().fxOn);
            }
        }

        [Fact]
        public void J04_WavesGrowWithTheWindAndChangeWithPlaceAndTime()
        {
            float[] heights = new float[2];
            int i = 0;
            // Two separate flights fill heights in order: heights[0] at wind 3 and heights[1] at
            // wind 12.
            foreach (string wind in new[] { "--wind 3", "--wind 12" })
                using (var f = new Flown(wind))
                {
                    Assert.True(f.RunUntil(() => Reported() > 0f, 150), Sea.Report);
                    heights[i++] = Reported();
                    // there lies 7 m along z from the eye, so the heights at two places are
                    // compared at one moment.
                    Vector3d here = f.Flight.Near.transform.position, there = here + new Vector3d(0, 0, 7);
                    // now is taken before the 25 steps so that the later check compares one place
                    // across time.
                    float now = Sea.HeightAt(here);
                    Assert.NotEqual(now, Sea.HeightAt(there));
                    f.Run(25);
                    Assert.NotEqual(now, Sea.HeightAt(here));
                }
            // Wave height must more than double between the two winds. For example, 0.3 m and 1.4
            // m passes, while 0.3 m and 0.5 m fails and prints both.
            Assert.True(heights[1] > 2f * heights[0], heights[0] + " m against " + heights[1] + " m");
        }

        [Fact]
        public void J05_OtherAddOnsReadTheSeasHeights()
        {
            using (var f = new Flown("--wind 8"))
            {
                Assert.True(f.RunUntil(() => Flown.Waves != null && Flown.Waves.ShownTime > 0, 100));
                // The shared water provider must be this add-on's, and it must give Sea.HeightAt's
                // own value at the eye, at the craft's centre of mass and at a point above and
                // ahead.
                Keystone.IWater water = Keystone.Water.Provider;
                Assert.Equal("Natural Ocean", water.Name);
                Vector3d eye = f.Flight.Near.transform.position;
                foreach (Vector3d at in new[] { eye, f.Flight.Craft.CoMD, eye + new Vector3d(0, 40, 25) })
                    Assert.Equal(Sea.HeightAt(at), water.HeightAt(at));
                // A non-zero height rules out both sides agreeing only because the sea is flat.
                Assert.NotEqual(0f, water.HeightAt(eye));
            }
        }

        [Fact]
        public void J06_PartsRideTheWaves()
        {
            using (var f = new Flown("--wind 8"))
            {
                Assert.True(f.RunUntil(() => Flown.Waves != null && Flown.Waves.ShownTime > 0, 100));
                f.Run(10);
                // Each part's water level is kept in list order, so that after 10 more steps it
                // can be compared with the same part's new level.
                double[] before = f.Flight.Craft.parts.Select(p => p.partBuoyancy.waterLevel).ToArray();
                foreach (Part p in f.Flight.Craft.parts)
                    Assert.InRange(p.partBuoyancy.waterLevel - Sea.HeightAt(p.transform.TransformPoint(p.CenterOfBuoyancy)), -0.1, 0.1);
                Assert.Equal(4, Floating.Lifted);
                Assert.Equal(4, Floating.CarriedParts);
                f.Run(10);
                // IndexOf matches each part to its earlier entry, relying on the parts list
                // keeping its order. A part whose level has not moved fails.
                Assert.All(f.Flight.Craft.parts, p => Assert.NotEqual(before[f.Flight.Craft.parts.IndexOf(p)], p.partBuoyancy.waterLevel));
            }
        }

        [Fact]
        public void J07_FoamPassesLaceAndMarks()
        {
            using (var f = new Flown("--wind 10"))
            {
                // Waits up to 150 steps for the lace texture to be set on the sea material.
                Assert.True(f.RunUntil(() => Flown.Sea != null && Flown.Sea.GetTexture("_OceanLace") != null, 150));
                Texture lace = Flown.Sea.GetTexture("_OceanLace");
                Assert.Equal("Natural Ocean: lace", lace.name);
                Assert.Equal(Foam.LaceSize, lace.width);
                f.Run(1);
                // After one more step, the white-water pass is expected exactly twice in
                // Graphics.Executed.
                Assert.Equal(2, Graphics.Executed.Count(n => n == "Natural Ocean: the white water"));
                Assert.True(Foam.MarksLaid > 0);
            }
        }

        [Fact]
        public void J08_CrashThrowsSprayAndSplashes()
        {
            using (var f = new Flown("--crash 20"))
            {
                // Cleared before the flight, since static fields keep their values between tests
                // run in one process.
                NaturalOcean.Spray.LastBlow = "";
                Assert.True(f.RunUntil(() => f.Flight.Crashed, 150));
                // atBlow is the spray count at the crash. Ten steps after the cavity blow, the
                // count must exceed it by more than 100.
                int atBlow = Spray();
                Assert.True(f.RunUntil(() => Sea.Blow().StartsWith("cavity "), 10), Sea.Blow());
                Assert.Contains(Flown.Sounds("splash"), s => s.isPlaying && s.clip.name.StartsWith("splash-"));
                f.Run(10);
                Assert.True(Spray() > atBlow + 100, atBlow + " particles at the blow, " + Spray() + " after");
                // Count is a one-slot array shared with the job struct. The job is scheduled on
                // every particle system, and the slot must show a count above zero.
                var thinned = new Example.Program.Thinned { Count = new int[1] };
                foreach (ParticleSystem p in UnityEngine.Object.FindObjectsOfType<ParticleSystem>()) thinned.Schedule(p);
                Assert.True(thinned.Count[0] > 0);
            }
        }

        [Fact]
        public void J09_SeabedFromTheTerrain()
        {
            using (var f = new Flown())
            {
                // 150 m north of the craft the ground has come up to 4 m.
                Vector3d north = f.Flight.Home.GetWorldSurfacePosition(150.0 / Example.Flight.HomeRadius * 180.0 / Math.PI, 0.0, 0.0);
                Func<Vector3d> eye = () => f.Flight.Near.transform.position, craft = () => f.Flight.Craft.CoMD;
                // north is placed by latitude: 150 m of arc divided by HomeRadius gives radians,
                // and 180/π turns them into degrees. The wait allows up to 400 steps for all three
                // depths to fall below 20 m before they are pinned.
                Assert.True(f.RunUntil(() => Sea.DepthAt(eye()) < 20f && Sea.DepthAt(craft()) < 20f && Sea.DepthAt(north) < 20f, 400));
                Assert.InRange(Sea.DepthAt(eye()), 7.9f, 8.1f);
                Assert.InRange(Sea.DepthAt(craft()), 7.9f, 8.1f);
                Assert.InRange(Sea.DepthAt(north), 3.8f, 4.2f);
                // 8 m down the light under the water takes the shallows' green.
                f.Run(1);
                Vector4 light = Flown.Sea.GetVector("_UnderLight");
                // The under-water light's green (y) must be more than twice its red (x).
                Assert.True(light.y > 2f * light.x, light.ToString());
            }
        }

        static int Plants()
        {
            // Integer division counts plants by vertices per plant. With, say, 3 ribbons and 8
            // rows, a 480-vertex mesh counts as 10, and any remainder is dropped.
            return UnityEngine.Object.FindObjectsOfType<MeshFilter>().Where(m => m.gameObject.name == "Natural Ocean: seaweed")
                .Sum(m => m.sharedMesh.vertexCount / (Weed.Ribbons * Weed.Rows * 2));
        }

        [Fact]
        public void J10_SeaweedGrowsNearTheEyeUnlessSwitchedOff()
        {
            using (var f = new Flown("--height 5"))
            {
                Assert.True(f.RunUntil(() => Plants() > 0, 150));
                // Switching the weed control off must remove every seaweed mesh within two steps.
                Flown.Page.Set("weed", "false");
                f.Run(2);
                Assert.Equal(0, Plants());
            }
        }

        [Fact]
        public void J11_MovingCraftLeavesAWake()
        {
            using (var f = new Flown())
            {
                Assert.True(f.RunUntil(() => Flown.Sea != null && Flown.Sea.GetTexture("_OceanWake") != null, 150));
                f.Run(1);
                Assert.Equal("Natural Ocean: a wake", Flown.Sea.GetTexture("_OceanWake").name);
                // A zero vector would mean no wake position was passed to the sea material.
                Assert.NotEqual(Vector4.zero, Flown.Sea.GetVector("_OceanWakeAt"));
                Assert.StartsWith("a wake: the hull ", Wakes.Said);
            }
        }

        [Fact]
        public void J12_BlowForeseenThenItsDent()
        {
            using (var f = new Flown("--crash 20"))
            {
                f.Run(25);
                // Twenty-five steps into the crash flight, before the crash itself, the blow must
                // already be foreseen.
                Assert.StartsWith("a blow on the sea expected in ", Dents.Expected);
                Assert.True(f.RunUntil(() => f.Flight.Crashed, 150));
                Assert.True(f.RunUntil(() => Flown.Sea.GetTexture("_OceanDent") != null, 20));
                Assert.Equal("Natural Ocean: a blow's dent", Flown.Sea.GetTexture("_OceanDent").name);
                Assert.NotEqual(Vector4.zero, Flown.Sea.GetVector("_OceanDentAt"));
            }
        }

        [Fact]
        public void J13_SeaSoundsByHeightThenUnderWater()
        {
            using (var f = new Flown())
            {
                // Both sounds must be playing at once, rough above 0.3 volume and coast above 0.2,
                // before the eye goes under.
                Assert.True(f.RunUntil(() => Flown.Sounds("sea-rough").Any(s => s.isPlaying && s.volume > 0.3f)
                    && Flown.Sounds("sea-coast").Any(s => s.isPlaying && s.volume > 0.2f), 150));
                Assert.Empty(Flown.Sounds("under-ambience"));
                // At -3 the eye is under water. The under-water ambience must start within 10
                // steps, and an under-splash clip must appear.
                f.Options.Height = -3;
                Assert.True(f.RunUntil(() => Flown.Sounds("under-ambience").Any(s => s.isPlaying && s.volume > 0f), 10));
                Assert.Contains(Flown.Sounds("splash"), s => s.clip.name == "under-splash");
                // The first sea-rough source's volume is taken here, and five steps later it must
                // be lower.
                float rough = Flown.Sounds("sea-rough")[0].volume;
                f.Run(5);
                Assert.True(Flown.Sounds("sea-rough")[0].volume < rough);
                // Four splashes held at once, then their holder destroyed outside SeaSound.Drop:
                // the next splash is still heard.
                Vector3 eye = f.Flight.Near.transform.position;
                // Five calls, one more than the four held at once.
                for (int i = 0; i < 5; i++) SeaSound.Splash(eye, 1e7f);
                // The holder is found as the parent object of the first splash source.
                UnityEngine.Object.Destroy(Flown.Sounds("splash")[0].transform.parent.gameObject);
                f.Run(1);
                SeaSound.Splash(eye, 1e7f);
                Assert.Contains(Flown.Sounds("splash"), s => s.isPlaying && s.clip.name.StartsWith("splash-"));
            }
        }

        static AudioSource[] Playing()
        {
            // Collects every audio source playing at this moment, of any kind.
            return UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying).ToArray();
        }

        [Fact]
        public void J14_SoundsHushedWhilePaused()
        {
            // Pause runs from step 60 to 90. After 59 steps sound is playing, at step 60
            // everything is silent, it is still silent at 89, and at 90 the same sources must play
            // again.
            using (var f = new Flown("--pause 60-90"))
            {
                f.Run(59);
                AudioSource[] playing = Playing();
                Assert.NotEmpty(playing);
                f.Run(1);
                Assert.Empty(Playing());
                f.Run(29);
                Assert.Empty(Playing());
                f.Run(1);
                // The check is on the very sources kept before the pause, not on new ones.
                Assert.All(playing, s => Assert.True(s.isPlaying));
            }
        }

        static Material Scatterers()
        {
            // Single throws unless exactly one component has a base type with that full name.
            Component node = UnityEngine.Object.FindObjectsOfType<Component>().Single(c => c.GetType().BaseType.FullName == "Scatterer.OceanNode");
            return (Material)Inside.Get(node.GetType().BaseType, "m_oceanMaterial", node);
        }

        [Fact]
        public void J15_OtherSeasOutOfSightThenBack()
        {
            using (var f = new Flown("--scatterer --wind 8"))
            {
                // What the last flight reported goes; this flight's report comes once a second.
                OtherSeas.Report = "";
                // The report is awaited by its opening words: the ten pieces kept from view and
                // one other sea drawn with nothing showing.
                Assert.True(f.RunUntil(() => OtherSeas.Report.StartsWith("10 pieces of the game's sea kept from being drawn; "
                    + "1 of Scatterer's seas drawn with nothing showing"), 150), OtherSeas.Report);
                Assert.True(StockHidden(f.Flight, true));
                Assert.Equal(0f, Scatterers().GetFloat("_PlanetOpacity"));
                // With others off, the game's quads return and the other sea's opacity goes back
                // to 1 within two steps.
                Flown.Page.Set("others", "false");
                f.Run(2);
                Assert.True(StockHidden(f.Flight, false));
                Assert.Equal(1f, Scatterers().GetFloat("_PlanetOpacity"));
            }
        }

        [Fact]
        public void J16_LensUnderWaterStockFogOff()
        {
            // The finally resets the test value to 0 even if an assertion fails, so later tests
            // start without it.
            try
            {
                using (var f = new Flown("--height -3"))
                {
                    UnderwaterFog fog = f.Flight.Near.GetComponent<UnderwaterFog>();
                    // The lens buffer is listed as "AfterForwardAlpha: name". While the lens is
                    // on, the stock fog must be off.
                    Assert.True(f.RunUntil(() => Flown.Buffers(f.Flight.Near).Contains("AfterForwardAlpha: Natural Ocean: the lens in the water"), 50));
                    Assert.True(Sea.LensOn);
                    Assert.False(fog.fxOn);
                    // Test 5 must drop the lens buffer and turn the stock fog back on within two
                    // steps.
                    Sea.SetTest("5");
                    f.Run(2);
                    Assert.DoesNotContain("AfterForwardAlpha: Natural Ocean: the lens in the water", Flown.Buffers(f.Flight.Near));
                    Assert.False(Sea.LensOn);
                    Assert.True(fog.fxOn);
                }
            }
            finally
            {
                Sea.SetTest("0");
            }
        }

        [Fact]
        public void J17_MirrorGrabAndFarDepthEachGoneAtItsTest()
        {
            // Each name follows Flown.Buffers' "event: name" form.
            const string grab = "AfterForwardOpaque: Natural Ocean: the picture before the sea";
            const string mirror = "BeforeImageEffects: Natural Ocean: the picture kept for mirroring";
            const string far = "AfterForwardOpaque: Natural Ocean: the far camera's depth and picture kept";
            try
            {
                using (var f = new Flown())
                {
                    f.Run(3);
                    // Order matters: grab before mirror on the near camera, and the far camera
                    // holding only its own buffer.
                    Assert.Equal(new[] { grab, mirror }, Flown.Buffers(f.Flight.Near));
                    Assert.Equal(new[] { far }, Flown.Buffers(f.Flight.Far));
                    Assert.Equal("Natural Ocean: how far off the far camera's ground is", Keystone.FarMotion.Kept.name);
                    // Each test value replaces the last. Test 1 leaves only the mirror, test 4
                    // brings back the grab and leaves only the grab, and test 6 removes the far
                    // buffer and clears FarMotion.Kept.
                    Sea.SetTest("1");
                    f.Run(2);
                    Assert.Equal(new[] { mirror }, Flown.Buffers(f.Flight.Near));
                    Sea.SetTest("4");
                    f.Run(2);
                    Assert.Equal(new[] { grab }, Flown.Buffers(f.Flight.Near));
                    Sea.SetTest("6");
                    f.Run(2);
                    Assert.DoesNotContain(far, Flown.Buffers(f.Flight.Far));
                    Assert.Null(Keystone.FarMotion.Kept);
                }
            }
            finally
            {
                Sea.SetTest("0");
            }
        }

        [Fact]
        public void J18_ConsoleTakesATestValueAndReportsOneThatDoesNotParse()
        {
            try
            {
                using (var f = new Flown())
                {
                    f.Run(2);
                    // SetTest answers with the value it took. One step later, _OceanShore.y is
                    // expected to read 2.
                    Assert.Equal("test 12", Sea.SetTest("12"));
                    f.Run(1);
                    Assert.Equal(2f, Flown.Sea.GetVector("_OceanShore").y);
                    // A value that does not parse throws FormatException, and the last good value,
                    // 12, stays in force.
                    Assert.Throws<FormatException>(() => Sea.SetTest("x"));
                    Assert.Equal(12f, Sea.Test);
                }
            }
            finally
            {
                Sea.SetTest("0");
            }
        }
    }
}
