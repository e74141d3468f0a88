// The rules the other seas rest on: the stock pieces kept from drawing, Scatterer's sea stopped and
// made again, and the altitude bands its search follows.
using System.Linq;
using UnityEngine;
using Xunit;

namespace NaturalOcean.Tests
{
    [Collection("engine")]
    public sealed class OtherSeasRules
    {
        [Fact]
        public void OtherSeas_StockPiecesNotReachedThisPassDrawnAgain()
        {
            using (var f = new Flown())
            {
                PQ[] quads = f.Flight.StockSea.quads, subs = quads[0].subNodes;
                Assert.True(f.RunUntil(() => quads.Concat(subs).All(q => q.meshRenderer.forceRenderingOff), 20));
                // The first piece joined again, the second handed to another sphere: neither is
                // followed now.
                quads[0].isSubdivided = false;
                quads[1].sphereRoot = f.Flight.Home.pqsController;
                f.Run(1);
                Assert.All(subs, q => Assert.False(q.meshRenderer.forceRenderingOff));
                Assert.False(quads[1].meshRenderer.forceRenderingOff);
                Assert.All(quads.Where(q => q != quads[1]), q => Assert.True(q.meshRenderer.forceRenderingOff));
            }
        }

        static Component[] Nodes()
        {
            return Object.FindObjectsOfType<Component>().Where(c => c.GetType().BaseType.FullName == "Scatterer.OceanNode").ToArray();
        }

        [Fact]
        public void OtherSeas_ScatterersSeaStoppedThenMadeAgain()
        {
            OtherSeas.EvenOnOpenGL = true;
            try
            {
                using (var f = new Flown("--scatterer"))
                {
                    // Scatterer makes its sea as the flight starts, and it is stopped at once.
                    OtherSeas.Report = "";
                    Assert.True(f.RunUntil(() => OtherSeas.Report.Contains("0 of Scatterer's seas drawn with nothing showing, 1 stopped") && Nodes().Length == 0, 100));
                    Assert.Equal("stopped", OtherSeas.StopSaid);
                    Component manager = Object.FindObjectsOfType<Component>().Single(c => c.GetType().FullName == "Scatterer.ProlandManager");
                    Assert.Null(Inside.Get(manager.GetType(), "oceanNode", manager));
                    // Stopping no longer allowed here: the manager is given a sea of the kind its
                    // settings ask for, and the sky its material.
                    OtherSeas.EvenOnOpenGL = false;
                    Assert.True(f.RunUntil(() => Nodes().Length == 1, 100));
                    Component again = Nodes()[0];
                    Assert.Equal("Scatterer.OceanWhiteCaps", again.GetType().FullName);
                    Assert.Same(again, Inside.Get(manager.GetType(), "oceanNode", manager));
                    object sky = Inside.Call(manager.GetType(), "GetSkyNode", manager);
                    Assert.Same(Inside.Get(again.GetType().BaseType, "m_oceanMaterial", again), Inside.Get(sky.GetType(), "oceanMaterial", sky));
                }
            }
            finally
            {
                OtherSeas.EvenOnOpenGL = false;
            }
        }

        [Fact]
        public void OtherSeas_BandIsTheAltitudeInPowersOfTwoKilometres()
        {
            using (var f = new Flown())
            {
                Camera eye = f.Flight.Near;
                foreach (var (metres, band) in new[] { (500.0, 0), (1000.0, 1), (1999.0, 1), (2000.0, 2), (3000.0, 2), (8000.0, 4), (64000.0, 7) })
                {
                    // The world's centre lies below the origin, so x is the height over the ground.
                    eye.transform.position = new Vector3((float)metres, 0f, 0f);
                    Assert.Equal(band, (int)Inside.Call(typeof(OtherSeas), "Band", null, f.Flight.Home));
                }
            }
        }
    }
}
