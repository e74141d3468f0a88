/*
 * Keeps a list of audio sources. On the game's pause event it pauses those that are playing and
 * remembers them, and on unpause it resumes only those it paused. Add hooks the pause, unpause and
 * scene-load events on its first call, and pauses a source at once if the game is already paused.
 * A scene load forgets the paused set without resuming it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NaturalOcean
{
    // Pauses the audio sources given to it while the game is paused, and resumes them after.
    static class Hush
    {
        static readonly List<AudioSource> sources = new List<AudioSource>();
        static readonly List<AudioSource> held = new List<AudioSource>();

        internal static bool Paused { get; private set; }

        internal static void Add(AudioSource source)
        {
            if (source == null) return;

            if (hooks == null)
            {
                var h = new Hooks();

                GameEvents.onGamePause.Add(h.Pause);
                GameEvents.onGameUnpause.Add(h.Unpause);
                GameEvents.onGameSceneLoadRequested.Add(h.Scene);

                hooks = h;
            }

            // Unity's null comparison also matches destroyed sources, so this drops them before
            // the list is searched.
            sources.RemoveAll(s => s == null);

            if (!sources.Contains(source)) sources.Add(source);

            if (Paused && source.isPlaying)
            {
                source.Pause();
                held.Add(source);
            }
        }

        static void OnPause()
        {
            Paused = true;
            sources.RemoveAll(s => s == null);

            foreach (var source in sources)
            {
                if (!source.isPlaying || held.Contains(source)) continue;

                source.Pause();
                held.Add(source);
            }
        }

        static void OnUnpause()
        {
            Paused = false;

            // Sources that were stopped before the pause are not in held, so they stay stopped.
            foreach (var source in held)
                if (source != null) source.UnPause();

            held.Clear();
        }

        static void OnScene(GameScenes scene)
        {
            Paused = false;
            held.Clear();
            sources.RemoveAll(s => s == null);
        }

        // Registered with the game's events once, on the first source.
        static Hooks hooks;

        sealed class Hooks
        {
            internal void Pause() { OnPause(); }
            internal void Unpause() { OnUnpause(); }
            internal void Scene(GameScenes scene) { OnScene(scene); }
        }
    }
}
