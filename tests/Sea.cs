// The rules the sea rests on: the settings handed on, the reasons it is off, the swell's roll and
// the seabed read from the ground.
using System;
using System.IO;
using Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace NaturalOcean.Tests
{
    [Collection("engine")]
    public sealed class SeaRules
    {
        [Fact]
        public void Ocean_GiveHandsASliderOnOnlyWhenItMoves_ClimbInMetres()
        {
            Keystone.Mod page = Flown.Defaults();
            Waves first = new Waves(), second = new Waves();
            try
            {
                Ocean.Give(first);
                // A target changed elsewhere is left alone while its slider stays.
                Sea.Curl = 0.5f;
                Ocean.Give(first);
                Assert.Equal(0.5f, Sea.Curl);
                page.Set("curl", "1.2");
                page.Set("climbs", "4");
                page.Set("white", "2");
                Ocean.Give(first);
                Assert.Equal(1.2f, Sea.Curl);
                Assert.Equal(0.004f, Sea.Climbs);
                Assert.Equal(2f, first.White);
                // Waves new to it get the white the slider holds, though the slider has not moved.
                Ocean.Give(second);
                Assert.Equal(2f, second.White);
            }
            finally
            {
                Flown.Defaults();
                Ocean.Give(null);
                first.Dispose();
                second.Dispose();
            }
        }

        [Theory]
        [InlineData("--set on=false", "")]
        [InlineData("--map", "")]
        [InlineData("--body Rock", "No sea on Rock.")]
        [InlineData("--root EMPTY", "Natural Ocean: a shader of its own (EMPTY/GameData/NaturalOcean/PluginData/ocean.bundle) is missing")]
        [InlineData("Direct3D11", "Natural Ocean: there is no shader for Direct3D11 yet (only for OpenGL, on Macs and Linux)")]
        public void Sea_OffWithItsReason(string args, string reason)
        {
            string empty = Directory.CreateTempSubdirectory("no-game").FullName;
            // The shaders are loaded once a session: these two cases load them again.
            bool shaders = reason.StartsWith("Natural Ocean: ");
            if (shaders) Inside.Set(typeof(Sea), "tried", false);
            if (args == "Direct3D11") SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11;
            try
            {
                using (var f = new Flown(args.Replace("EMPTY", empty).Replace("Direct3D11", "")))
                {
                    Sea.Report = "was drawn";
                    f.Run(3);
                    Assert.Equal(reason.Replace("EMPTY", empty), Sea.Report);
                    Assert.False(Sea.Drawn);
                    Assert.Equal(0, Flown.RingsDrawn);
                    Assert.Equal(0f, Sea.HeightAt(f.Flight.Near.transform.position));
                }
            }
            finally
            {
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.OpenGLCore;
                if (shaders) Inside.Set(typeof(Sea), "tried", false);
                MapView.MapIsEnabled = false;
                Directory.Delete(empty);
            }
        }

        // The swell's period and height as the sea hands them to its material.
        static Vector2 Swell()
        {
            using (var f = new Flown())
            {
                f.Run(2);
                Vector4 surf = Flown.Sea.GetVector("_OceanSurfA");
                return new Vector2(surf.x, surf.y);
            }
        }

        [Fact]
        public void Sea_SwellRolledTheSameForTheSameQuarterDay()
        {
            Vector2 first = Swell(), again = Swell();
            Assert.Equal(first, again);
            Assert.InRange(first.x, 10f, 15f);
            // A quarter of a day on, in the same cell.
            try
            {
                using (var f = new Flown())
                {
                    TimeWarp.CurrentRate = (float)(21600.0 / Loop.FrameTime);
                    f.Run(1);
                }
            }
            finally
            {
                TimeWarp.CurrentRate = 1f;
            }
            Assert.NotEqual(first, Swell());
        }

        [Fact]
        public void Seabed_UnknownUntilTheGroundIsAskedThenTheGround()
        {
            var flight = new Flight(new Options());
            var bed = new Seabed();
            try
            {
                CelestialBody home = flight.Home;
                // At latitude and longitude 0 up is +x, north +y and east +z.
                Vector3d mid = home.position + new Vector3d(home.Radius, 0, 0), north = new Vector3d(0, 1, 0), east = new Vector3d(0, 0, 1);
                var sea = new Material(Shader.Find("NaturalOcean/Sea"));
                Assert.Equal(Seabed.Unknown, bed.At(0.0, 0.0));
                bed.Budget = 0;
                bed.Step(home, new Vector2d(0, 0), mid, north, east, new Vector3d(1, 0, 0), sea, null);
                Assert.Equal(Seabed.Unknown, bed.At(0.0, 0.0));
                bed.Budget = 320;
                for (int i = 0; i < 2000 && bed.At(0.0, 0.0) == Seabed.Unknown; i++)
                    bed.Step(home, new Vector2d(0, 0), mid, north, east, new Vector3d(1, 0, 0), sea, null);
                // The ground the start gives: 8 m down under the craft, 4 m 150 m north.
                Assert.Equal(-8f, bed.At(0.0, 0.0), 2);
                Assert.Equal(-4f, bed.At(150.0, 0.0), 1);
                Assert.Equal(Seabed.Unknown, bed.At(1e6, 0.0));
            }
            finally
            {
                bed.Dispose();
                flight.Leave();
            }
        }
    }
}
