using System;
using System.IO;
using System.Linq;
using ChamberMod.Skills;
using RoR2;
using UnityEngine;
using Xunit;

namespace ChamberMod.Tests
{
    public sealed partial class World
    {
        // The user's sounds, each in another of the forms a wav comes in; chamber_pick is ADPCM, not PCM.
        static partial void WriteSoundFiles(string folder)
        {
            string audio = Directory.CreateDirectory(Path.Combine(folder, "Audio")).FullName;
            foreach (var clip in new[] { AudioTests.Place, AudioTests.Detonate, AudioTests.Loop, AudioTests.End })
                File.WriteAllBytes(Path.Combine(audio, clip.Role + ".wav"), clip.File);
            File.WriteAllBytes(Path.Combine(audio, "chamber_pick.wav"), AudioTests.Wav(2, 4, 1, 8000, new byte[400]));
        }
    }

    [Collection("world")]
    public sealed class AudioTests
    {
        public sealed class Clip
        {
            public string Role;
            public byte[] File;
            public float[] Samples; // as the file holds them, interleaved
            public int Channels;
        }

        // anchor_place 16-bit mono; trademark_detonate 24-bit extensible stereo after an odd-sized chunk; the hum 8-bit
        // mono; slowfield_end 32-bit float stereo. All at 8000 Hz, each of its own length.
        public static readonly Clip Place = Make("anchor_place", 1, 1, 16, 800);
        public static readonly Clip Detonate = Make("trademark_detonate", 0xFFFE, 2, 24, 4000);
        public static readonly Clip Loop = Make("slowfield_loop", 1, 1, 8, 1000);
        public static readonly Clip End = Make("slowfield_end", 3, 2, 32, 1200);

        static Clip Make(string role, int format, int channels, int bits, int frames)
        {
            var samples = new float[frames * channels];
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            for (int i = 0; i < samples.Length; i++)
            {
                double v = 0.7 * Math.Sin(i * 0.37 + channels);
                if (bits == 8) { byte b = (byte)(128 + Math.Round(v * 127)); w.Write(b); samples[i] = (b - 128) / 128f; }
                else if (bits == 16) { short s = (short)Math.Round(v * 32767); w.Write(s); samples[i] = s / 32768f; }
                else if (bits == 24) { int s = (int)Math.Round(v * 8388607); w.Write((short)s); w.Write((byte)(s >> 16)); samples[i] = s / 8388608f; }
                else { w.Write((float)v); samples[i] = (float)v; }
            }
            return new Clip { Role = role, Channels = channels, Samples = samples, File = Wav(format, bits, channels, 8000, data.ToArray()) };
        }

        public static byte[] Wav(int format, int bits, int channels, int rate, byte[] data)
        {
            var file = new MemoryStream();
            var w = new BinaryWriter(file);
            bool ext = format == 0xFFFE;
            w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
            w.Write("LIST".ToCharArray()); w.Write(3); w.Write(new byte[4]); // odd size, padded
            w.Write("fmt ".ToCharArray()); w.Write(ext ? 40 : 16);
            w.Write((short)format); w.Write((short)channels); w.Write(rate);
            w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
            if (ext) { w.Write((short)22); w.Write((short)bits); w.Write(3); w.Write((short)1); w.Write(new byte[14]); }
            w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
            return file.ToArray();
        }

        private readonly World world;
        public AudioTests(World world) { this.world = world; }

        static string Out => Environment.GetEnvironmentVariable("WINMM_OUT");

        // The device files opened while the action ran, in opening order.
        static string[] NewFiles(Action act)
        {
            var before = Directory.GetFiles(Out);
            act();
            return Directory.GetFiles(Out).Except(before).OrderBy(f => f).ToArray();
        }

        // Left and right of each frame written to a device file, -1..1.
        static float[][] Frames(string file)
        {
            byte[] b = File.ReadAllBytes(file);
            Assert.Equal(b.Length - 44, BitConverter.ToInt32(b, 40));
            return Enumerable.Range(0, (b.Length - 44) / 4).Select(f => new[]
                { BitConverter.ToInt16(b, 44 + f * 4) / 32767f, BitConverter.ToInt16(b, 46 + f * 4) / 32767f }).ToArray();
        }

        static void AssertLevels(string file, Clip clip, float left, float right)
        {
            var frames = Frames(file);
            Assert.Equal(clip.Samples.Length / clip.Channels, frames.Length);
            for (int f = 0; f < frames.Length; f++)
            {
                float l = clip.Samples[f * clip.Channels], r = clip.Samples[f * clip.Channels + clip.Channels - 1];
                Assert.InRange(frames[f][0], l * left - 1e-4f, l * left + 1e-4f);
                Assert.InRange(frames[f][1], r * right - 1e-4f, r * right + 1e-4f);
            }
        }

        static Transform Cam => Camera.main.transform;
        static Vector3 Ahead(float metres) => Cam.position + Cam.forward * metres;
        static float Volume => ChamberKitConfig.AudioVolume.Value;

        [Fact]
        public void PlayedEventWritesItsSamplesScaledByBothVolumesAndTheGains()
        {
            EngineLoop.RunFrames(4);
            RoR2.Console.instance.SubmitCmd(null, "volume_master 50; volume_sfx 80");
            try
            {
                // 52.5 m fully to the camera's right: half the level by distance, the left ear cut by 60%.
                var files = NewFiles(() => ChamberKitEvents.RaiseAnchorPlaced(null, Cam.position + Cam.right * 52.5f));
                float level = Volume * 0.5f * 0.8f * 0.5f;
                AssertLevels(Assert.Single(files), Place, level * 0.4f, level);
            }
            finally
            {
                RoR2.Console.instance.SubmitCmd(null, "volume_master 100; volume_sfx 100");
            }
        }

        [Fact]
        public void UnreadableThrottledAndInaudibleSoundsWriteNothing()
        {
            Assert.True(world.Logged("chamber_pick: not a readable PCM wav, skipped", "Warning"));
            Assert.True(world.Logged("4/14 sounds loaded"));
            EngineLoop.RunFrames(4);
            Assert.Empty(NewFiles(() => Assert.Null(ChamberAudio.Play("chamber_pick", Ahead(2f)))));

            // a repeat within 50 ms sounds once
            Assert.Single(NewFiles(() =>
            {
                ChamberKitEvents.RaiseAnchorPlaced(null, Ahead(2f));
                ChamberKitEvents.RaiseAnchorPlaced(null, Ahead(2f));
            }));
            EngineLoop.RunFrames(4);
            // past 100 m a one-shot is silent and never opens the device
            Assert.Empty(NewFiles(() => ChamberKitEvents.RaiseAnchorPlaced(null, Ahead(150f))));
        }

        [Fact]
        public void FieldHumStartsAfterTheDetonationAndEndsWithTheLastField()
        {
            EngineLoop.RunFrames(60 * 8); // fields of earlier tests are gone
            Vector3 at = Ahead(3f);
            float level = Volume * ChamberAudio.FieldTrim;
            string detonation = Assert.Single(NewFiles(() => ChamberKitEvents.RaiseTrapAcquiring(null, 90001, at, at)));
            AssertLevels(detonation, Detonate, Volume, Volume);

            ChamberKitEvents.RaiseFieldSpawned(at);
            Assert.Empty(NewFiles(() => EngineLoop.RunFrames(20))); // the 0.5 s detonation still plays
            string hum = Assert.Single(NewFiles(() => EngineLoop.RunFrames(20)));
            var chunk = Frames(hum).Take(1600).ToArray(); // 0.2 s, the loop twice and a part
            for (int f = 0; f < chunk.Length; f++)
                Assert.InRange(chunk[f][0], Loop.Samples[f % 1000] * level - 1e-4f, Loop.Samples[f % 1000] * level + 1e-4f);

            EngineLoop.RunFrames(60);
            ChamberKitEvents.RaiseFieldSpawned(Ahead(4f));
            // the first field's view ends 7 s after it began; the second one still hums
            Assert.Empty(NewFiles(() => EngineLoop.RunFrames(60 * 6)));
            AssertLevels(Assert.Single(NewFiles(() => EngineLoop.RunFrames(90))), End, level, level);
            // the hum's device is closed: however long the device plays on, nothing more is written
            long humBytes = new FileInfo(hum).Length;
            System.Threading.Thread.Sleep(300);
            EngineLoop.RunFrames(2);
            Assert.Equal(humBytes, new FileInfo(hum).Length);
        }
    }
}
