// The rules the foam rests on: the marks stamped into it, where a read-back cell lies, and the lace.
using System;
using UnityEngine;
using Xunit;

namespace NaturalOcean.Tests
{
    [Collection("engine")]
    public sealed class FoamRules
    {
        [Fact]
        public void Foam_MarksMergeTheWhiterWinning_AtMost256()
        {
            var foam = new Foam(Shader.Find("NaturalOcean/Foam"));
            var waves = new Waves();
            var sea = new Material(Shader.Find("NaturalOcean/Sea"));
            Action step = () => foam.Step(waves, new Vector2d(0, 0), 10f, 0.02, 1f, 0f, 8f, 9.81f, sea);
            try
            {
                // Marks left from a flight go with this step.
                step();
                Foam.Mark(new Vector2d(0, 0), 10f, 0.5f);
                // Within 0.3 of its width: merged, the whiter's place, the width grown.
                Foam.Mark(new Vector2d(2, 0), 12f, 0.8f);
                // Merged but not whiter: nothing changes.
                Foam.Mark(new Vector2d(2.5, 0), 20f, 0.3f);
                Foam.Mark(new Vector2d(30, 0), 4f, 0.9f);
                step();
                Assert.Equal(2, Foam.MarksLaid);
                Assert.Equal(new Vector4(30f, 0f, 4f, 0.9f), foam.Work.GetVector("_FoamHull0"));
                Assert.Equal(new Vector4(2f, 0f, 12f, 0.8f), foam.Work.GetVector("_FoamHull1"));
                Assert.Equal(Vector4.zero, foam.Work.GetVector("_FoamHull2"));
                for (int i = 0; i < 300; i++) Foam.Mark(new Vector2d(100.0 * i, 0), 1f, 0.5f);
                step();
                Assert.Equal(256, Foam.MarksLaid);
                step();
                Assert.Equal(0, Foam.MarksLaid);
            }
            finally
            {
                foam.Dispose();
                waves.Dispose();
            }
        }

        [Fact]
        public void Foam_SeenWhereNamesTheNearestCellWithThatSlot()
        {
            // A level's centre cell 1000, slot 488, across the map's wrap from most read-back
            // cells; and a negative one.
            const double x = 125.01, z = -125.01;
            var foam = new Foam(Shader.Find("NaturalOcean/Foam"));
            var waves = new Waves();
            try
            {
                foam.Step(waves, new Vector2d(x, z), 10f, 0.02, 1f, 0f, 8f, 9.81f, new Material(Shader.Find("NaturalOcean/Sea")));
                bool there;
                foam.Seen(out there);
                Assert.True(there);
                for (int l = 0; l < Foam.Maps; l++)
                {
                    double texel = foam.Texel[l];
                    long atX = (long)Math.Floor(x / texel), atZ = (long)Math.Floor(z / texel);
                    for (int i = 0; i < Foam.SeenAcross; i++)
                    {
                        double cx, cz;
                        Assert.Equal(texel * 8.0, foam.SeenWhere(l, i, i, out cx, out cz), 6);
                        // The cell the read-back cell i was sampled from, on the map's ring of 512,
                        // taken where it lies nearest the level's centre.
                        foreach (var (at, centre) in new[] { (cx, atX), (cz, atZ) })
                        {
                            long cell = (long)Math.Floor(at / texel);
                            Assert.InRange(((cell % Foam.Across) + Foam.Across) % Foam.Across - 8 * i, 0, 7);
                            Assert.InRange(cell - centre, -Foam.Across / 2, Foam.Across / 2);
                        }
                    }
                }
            }
            finally
            {
                foam.Dispose();
                waves.Dispose();
            }
        }

        [Fact]
        public void Lacework_NetsAndBlotchesHaveAFlatHistogram()
        {
            const int size = 64;
            byte[] pixels = Lacework.Make(size);
            Assert.Equal(size * size * 4, pixels.Length);
            foreach (int channel in new[] { 0, 1, 3 })
            {
                int[] counts = new int[256];
                for (int i = 0; i < size * size; i++) counts[pixels[4 * i + channel]]++;
                // 4096 ranks over 256 steps: 16 to a step, half that at either end.
                Assert.InRange(counts[0], 8, 9);
                Assert.InRange(counts[255], 8, 9);
                for (int b = 1; b < 255; b++) Assert.InRange(counts[b], 15, 17);
            }
        }
    }
}
