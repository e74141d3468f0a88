// Stand-in for the settings kit (a plain stand-in): a mod's sounds, read from its WAV files.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Keystone
{
    public static class Sounds
    {
        // The clips loaded so far, by "mod/name".
        private static readonly Dictionary<string, AudioClip> loaded = new Dictionary<string, AudioClip>();

        // The names of the mod's sounds: its files in GameData/<mod>/Sounds/ without the extension, sorted.
        public static List<string> Names(string mod)
        {
            List<string> names = new List<string>();
            foreach (string file in Directory.GetFiles(Folder(mod), "*.wav"))
                names.Add(Path.GetFileNameWithoutExtension(file));
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        // Loads the sound whole, then hands its clip to the callback.
        public static void Get(string mod, string name, Action<AudioClip> done)
        {
            byte[] whole = File.ReadAllBytes(PathOf(mod, name));
            using (Stream stream = new MemoryStream(whole))
            {
                Load(mod, name, stream, false, done);
            }
        }

        // Opens the sound streamed (only its header is read now), then hands its clip to the callback.
        public static void Stream(string mod, string name, Action<AudioClip> done)
        {
            using (Stream stream = File.OpenRead(PathOf(mod, name)))
            {
                Load(mod, name, stream, true, done);
            }
        }

        // The sound's clip once it is loaded, else null.
        public static AudioClip Ready(string mod, string name)
        {
            AudioClip clip;
            return loaded.TryGetValue(mod + "/" + name, out clip) ? clip : null;
        }

        private static string Folder(string mod)
        {
            return KSPUtil.ApplicationRootPath + "GameData/" + mod + "/Sounds/";
        }

        private static string PathOf(string mod, string name)
        {
            return Folder(mod) + name + ".wav";
        }

        private static void Load(string mod, string name, Stream stream, bool streamed, Action<AudioClip> done)
        {
            Wave wave = Wave.Read(stream);
            // A sample here is one per channel: 4 bytes of 16-bit stereo make one.
            int samples = wave.DataLength / (wave.Channels * (wave.Bits / 8));
            AudioClip clip = AudioClip.Create(name, samples, wave.Channels, wave.Frequency, streamed);
            loaded[mod + "/" + name] = clip;
            done(clip);
        }
    }

    // The header of a RIFF WAVE file of PCM samples.
    internal struct Wave
    {
        public int Channels, Frequency, Bits, DataLength;

        // Reads the chunks up to the start of the "data" chunk's samples.
        public static Wave Read(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            if (Tag(reader) != "RIFF") throw new InvalidDataException("not a RIFF file");
            reader.ReadInt32(); // the size of the rest of the file
            if (Tag(reader) != "WAVE") throw new InvalidDataException("not a WAVE file");
            Wave wave = new Wave();
            bool format = false;
            while (true)
            {
                string tag = Tag(reader);
                int size = reader.ReadInt32();
                if (tag == "fmt ")
                {
                    int code = reader.ReadInt16();
                    if (code != 1) throw new InvalidDataException("not PCM (format " + code + ")");
                    wave.Channels = reader.ReadInt16();
                    wave.Frequency = reader.ReadInt32();
                    reader.ReadInt32(); // bytes a second
                    reader.ReadInt16(); // bytes a frame
                    wave.Bits = reader.ReadInt16();
                    Skip(reader, size - 16 + (size & 1));
                    format = true;
                }
                else if (tag == "data")
                {
                    if (!format) throw new InvalidDataException("data before its format");
                    wave.DataLength = size;
                    return wave;
                }
                else
                {
                    // Chunks are padded to an even length.
                    Skip(reader, size + (size & 1));
                }
            }
        }

        private static string Tag(BinaryReader reader)
        {
            byte[] bytes = reader.ReadBytes(4);
            if (bytes.Length < 4) throw new EndOfStreamException("the file ends before its data");
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

        private static void Skip(BinaryReader reader, int count)
        {
            reader.BaseStream.Seek(count, SeekOrigin.Current);
        }
    }
}
