using System;
using System.Collections.Generic;
using System.Text;

namespace ChamberMod.Skills
{
    // The engine-free side of Chamber's audio: the roles and their files, wav decoding,
    // trimming, the 16-bit stereo mix and the gains by level, distance and side.
    public static class ChamberAudioLogic
    {
        public static readonly string[] Roles =
        {
            "anchor_place", "cannot_use_teleport", "chamber_pick", "headhunter_fire", "in_range_teleport",
            "out_range_teleport", "slowfield_end", "slowfield_loop", "take_headhunter", "tdf_equip", "tdf_fire",
            "teleport", "trademark_detonate", "trademark_place"
        };

        public const float NearDistance = 5f;   // full level up to here
        public const float FarDistance = 100f;  // silent from here
        public const float PanDepth = 0.6f;     // the far ear's cut for a source fully to one side

        // Example: "teleport" is read from Audio/teleport.wav.
        public static string FileName(string role)
        {
            return role + ".wav";
        }

        // Only the hum repeats; every other role is a one-shot.
        public static bool IsLoop(string role)
        {
            return role == "slowfield_loop";
        }

        /// <summary>
        /// RIFF/WAVE with a fmt chunk of integer PCM (8, 16, 24 or 32 bit) or 32-bit IEEE float,
        /// plain or extensible; other chunks are skipped and a data chunk cut short by the end of
        /// the file keeps what is there. Anything else gives null.
        /// </summary>
        public static ChamberWav ParseWav(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 12 || Tag(bytes, 0) != "RIFF" || Tag(bytes, 8) != "WAVE")
            {
                return null;
            }
            int format = 0, channels = 0, rate = 0, bits = 0, data = -1, length = 0;
            long pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                var id = Tag(bytes, (int)pos);
                long size = BitConverter.ToUInt32(bytes, (int)pos + 4);
                var body = (int)pos + 8;
                if (id == "fmt " && size >= 16 && body + 16 <= bytes.Length)
                {
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    rate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of its
                    // sub-format GUID.
                    if (format == 0xFFFE && size >= 26 && body + 26 <= bytes.Length)
                    {
                        format = BitConverter.ToUInt16(bytes, body + 24);
                    }
                }
                else if (id == "data")
                {
                    data = body;
                    length = (int)Math.Min(size, bytes.Length - body);
                }
                // Chunks are padded to an even size.
                pos = body + size + (size & 1);
            }
            var pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            var ieee = format == 3 && bits == 32;
            if (data < 0 || channels <= 0 || rate <= 0 || !(pcm || ieee))
            {
                return null;
            }
            var width = bits / 8;
            var count = length / width / channels * channels;
            var samples = new float[count];
            for (var i = 0; i < count; i++)
            {
                var at = data + i * width;
                switch (bits)
                {
                    case 8:
                        samples[i] = (bytes[at] - 128) / 128f;
                        break;
                    case 16:
                        samples[i] = BitConverter.ToInt16(bytes, at) / 32768f;
                        break;
                    case 24:
                        samples[i] = (bytes[at] | bytes[at + 1] << 8 | (sbyte)bytes[at + 2] << 16) / 8388608f;
                        break;
                    default:
                        samples[i] = ieee
                            ? Math.Max(-1f, Math.Min(1f, BitConverter.ToSingle(bytes, at)))
                            : BitConverter.ToInt32(bytes, at) / 2147483648f;
                        break;
                }
            }
            return new ChamberWav { Channels = channels, SampleRate = rate, Samples = samples };
        }

        private static string Tag(byte[] bytes, int at)
        {
            return Encoding.ASCII.GetString(bytes, at, 4);
        }

        /// <summary>
        /// The clip without its first `seconds`; nothing to skip returns the same clip, and a skip
        /// past the end gives an empty one. Example: 0.5 s of a 44100 Hz clip drops 22050 frames.
        /// </summary>
        public static ChamberWav Skip(ChamberWav wav, float seconds)
        {
            if (!(seconds > 0f) || wav.SampleRate <= 0)
            {
                return wav;
            }
            var skipped = (int)Math.Min(wav.FrameCount, (double)seconds * wav.SampleRate);
            var samples = new float[(wav.FrameCount - skipped) * wav.Channels];
            Array.Copy(wav.Samples, skipped * wav.Channels, samples, 0, samples.Length);
            return new ChamberWav { Channels = wav.Channels, SampleRate = wav.SampleRate, Samples = samples };
        }

        /// <summary>
        /// 16-bit little-endian stereo at the clip's rate, 4 bytes a frame: mono feeds both
        /// channels, channels past the second are dropped, and each side is scaled by its gain
        /// and clipped.
        /// </summary>
        public static byte[] ToStereo16(ChamberWav wav, float left, float right)
        {
            var frames = wav.FrameCount;
            var pcm = new byte[frames * 4];
            for (var f = 0; f < frames; f++)
            {
                var l = wav.Samples[f * wav.Channels];
                var r = wav.Channels > 1 ? wav.Samples[f * wav.Channels + 1] : l;
                Write16(pcm, f * 4, l * left);
                Write16(pcm, f * 4 + 2, r * right);
            }
            return pcm;
        }

        private static void Write16(byte[] pcm, int at, float value)
        {
            var v = (short)Math.Round(Math.Max(-1f, Math.Min(1f, value)) * 32767f);
            pcm[at] = (byte)v;
            pcm[at + 1] = (byte)(v >> 8);
        }

        // the level before distance and side: the volume trim times the role's trim, 0..1
        public static float Gain(float trim, float roleTrim)
        {
            return Math.Max(0f, Math.Min(1f, trim * roleTrim));
        }

        /// <summary>
        /// Full level up to 5 m, falling linearly to silence at 100 m; side (-1 left .. +1 right)
        /// cuts the far ear by up to 60% and never raises the near one. Example: gain 1 at 52.5 m
        /// fully right gives left 0.2, right 0.5.
        /// </summary>
        public static void StereoGains(float gain, float distance, float side, out float left, out float right)
        {
            var level = gain * Math.Max(0f, Math.Min(1f, 1f - (distance - NearDistance) / (FarDistance - NearDistance)));
            side = float.IsNaN(side) ? 0f : Math.Max(-1f, Math.Min(1f, side));
            left = level * (1f - PanDepth * Math.Max(0f, side));
            right = level * (1f - PanDepth * Math.Max(0f, -side));
        }

        // Keeps one role from starting again within 50 ms, so a burst of the same event (several
        // traps acquiring at once) sounds once.
        public sealed class Throttle
        {
            public const float MinGap = 0.05f;
            private readonly Dictionary<string, float> _last = new Dictionary<string, float>();

            public bool Allow(string role, float time)
            {
                // A clock that went back (a new session) never blocks.
                if (_last.TryGetValue(role, out var last) && time >= last && time - last < MinGap)
                {
                    return false;
                }
                _last[role] = time;
                return true;
            }
        }
    }
}
