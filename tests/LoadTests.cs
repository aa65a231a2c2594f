/*
 * Checks the plug-in's load and its press sound. The audio class is internal, so its methods and
 * its clip field are reached by reflection. The tests compare the embedded clip with its WAV
 * header, feed hand-built WAV bytes to the parser, and blank the clip to confirm that presses
 * still work silently.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace SavingGrace.Tests
{
    public class LoadTests
    {
        private static readonly Type Audio = typeof(Plugin).Assembly.GetType("SavingGrace.SavingGraceAudio");

        private static object CallAudio(string method, params object[] args)
        {
            // Reflection wraps any exception the method throws, so rethrowing the inner one lets
            // Assert.Throws see InvalidDataException itself.
            try { return Audio.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        private static void AssertRange<T>(ConfigEntry<T> entry, T min, T max) where T : IComparable
        {
            // The cast assumes the entry was bound with an AcceptableValueRange; any other kind of
            // acceptable values throws here.
            var range = (AcceptableValueRange<T>)entry.Description.AcceptableValues;
            Assert.Equal((min, max), (range.MinValue, range.MaxValue));
        }

        [Fact]
        public void Load_BindsSettingsPatchesAndMakesTheHiddenController()
        {
            Game.NewRound();

            Assert.Equal((25, 2, 5f, 0f, 0.7f), (Plugin.PressesRequired.Value, Plugin.UsesPerRound.Value,
                Plugin.StunSeconds.Value, Plugin.DecayPerSecond.Value, Plugin.SoundVolume.Value));
            // NewRound leaves these two untouched, so they show their bound values.
            Assert.Equal((true, false, false), (Plugin.RequireModForAllPlayers.Value,
                Plugin.LogPerformance.Value, Plugin.DisableForTesting.Value));
            AssertRange(Plugin.PressesRequired, 1, 200);
            AssertRange(Plugin.UsesPerRound, 0, 100);
            AssertRange(Plugin.StunSeconds, 0f, 60f);
            AssertRange(Plugin.DecayPerSecond, 0f, 2f);
            AssertRange(Plugin.SoundVolume, 0f, 1f);
            Assert.True(ForestGiantRegistry.Active);
            Assert.Contains("Join check installed", Game.LoadLog);
            Assert.EndsWith("SavingGrace 0.1.0 loaded." + Environment.NewLine, Game.LoadLog);

            var controller = UnityEngine.Object.FindObjectOfType<SavingGraceController>();
            Assert.Equal("SavingGraceController", controller.gameObject.name);
            Assert.Equal(HideFlags.HideAndDontSave, controller.gameObject.hideFlags);
            Assert.NotNull(controller.GetComponent<AudioSource>());
        }

        [Fact]
        public void PressSound_EmbeddedWavIsTheClip_PlayedAtSoundVolume()
        {
            Game.NewRound();
            byte[] wav;
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("SavingGrace.Sounds.press.wav"))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                wav = ms.ToArray();
            }
            var clip = (AudioClip)Audio.GetField("clip", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // In a canonical 44-byte WAV header the channel count sits at offset 22, the sample
            // rate at 24 and the data size at 40. Dividing the data bytes by 2 and then by the
            // channel count gives the number of 16-bit frames.
            int channels = BitConverter.ToInt16(wav, 22);
            Assert.Equal((channels, BitConverter.ToInt32(wav, 24), BitConverter.ToInt32(wav, 40) / 2 / channels),
                (clip.channels, clip.frequency, clip.samples));

            Plugin.SoundVolume.Value = 0.3f;
            var keeper = Game.Keeper();
            Game.Grab(keeper, Game.Local);
            Game.Press(1);
            var source = UnityEngine.Object.FindObjectOfType<SavingGraceController>().GetComponent<AudioSource>();
            // The latest played entry pairs the clip with the volume set just before the press.
            Assert.Equal((clip, 0.3f), source.Played[source.Played.Count - 1]);
        }

        private static byte[] Wav(short format, short bits, bool extraChunk, params short[] samples)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size field is left at 0, and parsing still succeeds with it.
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write(format);
            // The format chunk describes 2 channels at 8000 Hz with 4-byte frames.
            w.Write((short)2);
            w.Write(8000);
            w.Write(8000 * 4);
            w.Write((short)4);
            w.Write(bits);
            if (extraChunk)
            {
                w.Write(Encoding.ASCII.GetBytes("LIST"));
                // An odd chunk size of 3 followed by 4 bytes models a padded chunk: the parser
                // must skip 3 bytes plus 1 pad byte to reach the data chunk.
                w.Write(3);
                w.Write(new byte[4]);
            }
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(samples.Length * 2);
            foreach (short s in samples) w.Write(s);
            return ms.ToArray();
        }

        [Fact]
        public void Wav_ChunksAreWalkedWithPadding_AndOnly16BitPcmIsRead()
        {
            var clip = (AudioClip)CallAudio("ParseWav", Wav(1, 16, true, 1, 2, 3, 4, 5, 6), "x");
            // Six 16-bit samples over 2 channels make 3 frames.
            Assert.Equal((2, 8000, 3), (clip.channels, clip.frequency, clip.samples));

            Assert.Throws<InvalidDataException>(() => CallAudio("ParseWav", Wav(1, 8, false, 1, 2), "x"));
            // Format 3 is IEEE float, which is refused even at 16 bits.
            Assert.Throws<InvalidDataException>(() => CallAudio("ParseWav", Wav(3, 16, false, 1, 2), "x"));
            // Forty-four zero bytes lack the RIFF signature and are rejected.
            Assert.Throws<InvalidDataException>(() => CallAudio("ParseWav", new byte[44], "x"));
        }

        [Fact]
        public void PressSound_Unreadable_IsLoggedAndPressesStaySilent()
        {
            Game.NewRound();
            // A missing resource yields null and a log line rather than an exception.
            Assert.Null(CallAudio("LoadEmbeddedWav", "SavingGrace.Sounds.missing.wav"));
            Assert.Contains("Embedded sound 'SavingGrace.Sounds.missing.wav' not found", Game.Log.ToString());

            var field = Audio.GetField("clip", BindingFlags.NonPublic | BindingFlags.Static);
            object clip = field.GetValue(null);
            // Blanking the cached clip simulates a failed load; the finally block restores it for
            // later tests.
            field.SetValue(null, null);
            try
            {
                var played = UnityEngine.Object.FindObjectOfType<SavingGraceController>().GetComponent<AudioSource>().Played;
                int before = played.Count;
                var keeper = Game.Keeper();
                Game.Grab(keeper, Game.Local);
                Game.Press(3);
                Assert.Equal(3f / 25f, Game.Fill, 4);
                // The fill still counts all three presses, while no sound is played.
                Assert.Equal(before, played.Count);
            }
            finally { field.SetValue(null, clip); }
        }
    }
}
