// The rules the sea's sounds rest on: the mix of loops, the clip picked, and the hush of a pause.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NaturalOcean.Tests
{
    [Collection("engine")]
    public sealed class SoundRules
    {
        static float Volume(string loop)
        {
            AudioSource[] found = Flown.Sounds(loop);
            return found.Length == 0 ? 0f : found.Single().volume;
        }

        [Theory]
        // 60 m up over waves of 2.5 m and ground 4 m down: rough and storm, the coast and the
        // distant sea.
        [InlineData(60f, 2.5f, -4f, 0.1845f, 0.1411f, 0.5398f, 0.25f)]
        // Over dry ground nothing of the sea.
        [InlineData(20f, 0.8f, 5f, 0f, 0f, 0f, 0f)]
        public void SeaSound_LoopsMixedByHeightWavesAndGround(float high, float waves, float ground,
            float rough, float storm, float coast, float distant)
        {
            // As the game starts: its folder set, whose sounds the kit reads.
            Flown.Defaults();
            try
            {
                // Each loop moves 0.007 a step toward what is wanted of it.
                for (int i = 0; i < 150; i++) SeaSound.Step(high, waves, ground, false, Vector3.zero);
                Assert.Equal(0f, Volume("sea-calm"), 0.001f);
                Assert.Equal(rough, Volume("sea-rough"), 0.001f);
                Assert.Equal(storm, Volume("sea-storm"), 0.001f);
                Assert.Equal(0f, Volume("sea-huge"), 0.001f);
                Assert.Equal(coast, Volume("sea-coast"), 0.001f);
                Assert.Equal(distant, Volume("sea-distant"), 0.001f);
                Assert.All(Flown.Sounds("sea-rough").Concat(Flown.Sounds("sea-coast")), s => Assert.Equal(s.volume > 0f, s.isPlaying));
            }
            finally
            {
                SeaSound.Drop();
                Loop.Frame();
            }
        }

        [Fact]
        public void SeaSound_PickNeverRepeatsTheLastClip()
        {
            Flown.Defaults();
            // A step asks the kit for the sounds' names; over dry ground it plays nothing.
            SeaSound.Step(1000f, 0f, 5f, false, Vector3.zero);
            var picked = new List<string>();
            object[] args = { "splash-", -1 };
            for (int i = 0; i < 40; i++) picked.Add((string)Inside.Call(typeof(SeaSound), "Pick", null, args));
            Assert.Equal(new[] { "splash-1", "splash-2" }, picked.Distinct().OrderBy(p => p));
            for (int i = 1; i < picked.Count; i++) Assert.NotEqual(picked[i - 1], picked[i]);
            // With one clip of the kind it comes again; with none there is nothing.
            object[] one = { "wave-crash-", 0 };
            Assert.Equal("wave-crash-1", Inside.Call(typeof(SeaSound), "Pick", null, one));
            Assert.Equal("wave-crash-1", Inside.Call(typeof(SeaSound), "Pick", null, one));
            Assert.Null(Inside.Call(typeof(SeaSound), "Pick", null, "thunder-", -1));
        }

        [Fact]
        public void Hush_PausesOnlyWhatPlayed_SceneChangeForgets()
        {
            var playing = new GameObject("playing").AddComponent<AudioSource>();
            var silent = new GameObject("silent").AddComponent<AudioSource>();
            try
            {
                playing.clip = silent.clip = AudioClip.Create("loop", 44100, 1, 44100, false);
                playing.loop = true;
                playing.Play();
                // Silent since its owner paused it: the game's pause must not hold it.
                silent.Play();
                silent.Pause();
                Hush.Add(playing);
                Hush.Add(silent);
                GameEvents.onGamePause.Fire();
                Assert.True(Hush.Paused);
                Assert.False(playing.isPlaying);
                GameEvents.onGameUnpause.Fire();
                Assert.False(Hush.Paused);
                Assert.True(playing.isPlaying);
                Assert.False(silent.isPlaying);
                // A scene change while paused forgets what was held: unpausing after it wakes nothing.
                GameEvents.onGamePause.Fire();
                GameEvents.onGameSceneLoadRequested.Fire(GameScenes.SPACECENTER);
                Assert.False(Hush.Paused);
                GameEvents.onGameUnpause.Fire();
                Assert.False(playing.isPlaying);
            }
            finally
            {
                Object.Destroy(playing.gameObject);
                Object.Destroy(silent.gameObject);
                Loop.Frame();
            }
        }
    }
}
