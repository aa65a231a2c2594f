/*
 * Loads a WAV file embedded in the DLL into an AudioClip and plays it as a non-positional one-shot
 * on each press. Initialize has to run first to create the source. Until it does, or if loading
 * fails, PlayPress does nothing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace SavingGrace
{
    /// <summary>
    /// Plays the press sound at a fixed volume, built with AudioSource.PlayOneShot.
    /// </summary>
    internal static class SavingGraceAudio
    {
        private const string ResourceName = "SavingGrace.Sounds.press.wav";

        private static AudioClip clip;
        private static AudioSource source;

        public static void Initialize(GameObject controllerObject)
        {
            source = controllerObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f; // 2D: the same level regardless of player position

            // Load failures are logged and return null instead of throwing, so a bad resource only
            // silences the presses.
            clip = LoadEmbeddedWav(ResourceName);
            if (clip == null)
                Plugin.Log.LogWarning("Saving Grace press sound could not be loaded; presses will be silent.");
        }

        public static void PlayPress()
        {
            if (clip == null || source == null) return;
            // PlayOneShot lets quick presses overlap instead of cutting each other off, and the
            // volume is read from config on every call.
            source.PlayOneShot(clip, Plugin.SoundVolume.Value);
        }

        private static AudioClip LoadEmbeddedWav(string resourceName)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        // Listing every resource name in the DLL shows the real embedded name when
                        // it differs from ResourceName.
                        Plugin.Log.LogWarning("Embedded sound '" + resourceName + "' not found. " +
                            "Resources in this DLL: " + string.Join(", ", asm.GetManifestResourceNames()));
                        return null;
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return ParseWav(ms.ToArray(), "SavingGracePress");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Failed to load Saving Grace press sound: " + e);
                return null;
            }
        }

        /// <summary>Minimal RIFF/WAVE reader (16-bit PCM), enough for a short sound.</summary>
        private static AudioClip ParseWav(byte[] data, string clipName)
        {
            // 44 bytes is the size of a canonical header, with the RIFF tag at offset 0 and the
            // WAVE tag at offset 8.
            if (data.Length < 44 ||
                Encoding.ASCII.GetString(data, 0, 4) != "RIFF" ||
                Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                throw new InvalidDataException("Not a WAV file.");

            int format = 0, channels = 0, rate = 0, bits = 0, dataStart = -1, dataSize = 0;
            int offset = 12;

            // Walks the chunks starting at offset 12. Each chunk is a 4-byte id and a 4-byte size
            // followed by its payload, and the walk stops at the data chunk.
            while (offset + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                int payload = offset + 8;

                if (id == "fmt ")
                {
                    format = BitConverter.ToInt16(data, payload);
                    channels = BitConverter.ToInt16(data, payload + 2);
                    rate = BitConverter.ToInt32(data, payload + 4);
                    bits = BitConverter.ToInt16(data, payload + 14);
                }
                else if (id == "data")
                {
                    dataStart = payload;
                    // Clamped so that a declared size larger than the file reads only the bytes
                    // that are actually present.
                    dataSize = Math.Min(size, data.Length - payload);
                    break;
                }

                // Chunks are padded to an even length, so a chunk of size 17 moves the offset
                // forward by 8 + 17 + 1 = 26 bytes.
                offset = payload + size + (size & 1);
            }

            if (format != 1 || bits != 16 || channels < 1 || dataStart < 0)
                throw new InvalidDataException("Only 16-bit PCM WAV files are supported.");

            int sampleCount = dataSize / 2;
            float[] samples = new float[sampleCount];
            // Dividing by 32768 maps each sample into the range -1 to just under 1; for example,
            // 16384 becomes 0.5.
            for (int i = 0; i < sampleCount; i++)
                samples[i] = BitConverter.ToInt16(data, dataStart + i * 2) / 32768f;

            // Samples are interleaved, so the length in frames is the sample count divided by the
            // channel count: 2000 stereo samples give 1000 frames.
            AudioClip clip = AudioClip.Create(clipName, sampleCount / channels, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
