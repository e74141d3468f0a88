// The rules floating rests on: flat water again when it is off, and a part just out of the water
// still splashed a while.
using System.Linq;
using UnityEngine;
using Xunit;

namespace NaturalOcean.Tests
{
    [Collection("engine")]
    public sealed class FloatingRules
    {
        [Fact]
        public void Floating_PartsFlatAgainWhenSwitchedOff()
        {
            using (var f = new Flown("--wind 8"))
            {
                Assert.True(f.RunUntil(() => Floating.Lifted == 4 && f.Flight.Craft.parts.All(p => p.partBuoyancy.waterLevel != 0.0), 100));
                Flown.Page.Set("float", "false");
                f.Run(1);
                Assert.Equal(0, Floating.Lifted);
                Assert.All(f.Flight.Craft.parts, p => Assert.Equal(0.0, p.partBuoyancy.waterLevel));
            }
        }

        [Fact]
        public void Floating_PartJustOutOfTheWaterKeptSplashedFiveSeconds()
        {
            try
            {
                using (var f = new Flown())
                {
                    Part lifted = f.Flight.Craft.parts[3];
                    Assert.True(f.RunUntil(() => Floating.Lifted == 4 && lifted.partBuoyancy.splashed, 50));
                    f.Run(1);
                    // Four times as fast, so that the seconds go by in a quarter of the frames.
                    TimeWarp.CurrentRate = 4f;
                    double left = Planetarium.GetUniversalTime();
                    for (int i = 0; i < 100; i++)
                    {
                        Vector3 up = new Vector3(1f, 0f, 0f);
                        lifted.transform.position += up * (30f - Vector3.Dot(lifted.transform.position, up));
                        f.Flight.Step();
                        double since = Planetarium.GetUniversalTime() - left;
                        Assert.Equal(0.0, lifted.submergedPortion);
                        if (since < 4.5) Assert.True(lifted.partBuoyancy.wasSplashed, since + " s out of the water");
                        if (since > 5.5) Assert.False(lifted.partBuoyancy.wasSplashed, since + " s out of the water");
                    }
                }
            }
            finally
            {
                TimeWarp.CurrentRate = 1f;
            }
        }
    }
}
