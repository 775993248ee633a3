using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ChamberMod.Skills
{
    // custom sounds, played client side straight through winmm waveOut. Each sound gets
    // its own device channel with its gains fixed at trigger time from the game volume
    // and the camera's distance and facing; the slow-field hum is one looped channel
    // that follows the nearest field, driven from a DontDestroyOnLoad host.
    public static class ChamberAudio
    {
        public static int LoadedCount => Clips.Count;

        /// <summary>
        /// Can be called more than once: the logger is always replaced, but loading, the host and
        /// the hooks happen only until one call sets _ready. When audio is disabled in config,
        /// nothing loads and Play returns null.
        /// </summary>
        public static void Init(ManualLogSource log)
        {
            _log = log;
            if (_ready)
            {
                return;
            }
            try
            {
                if (ChamberKitConfig.ChamberAudio != null && !ChamberKitConfig.ChamberAudio.Value)
                {
                    log.LogInfo("[Chamber audio] disabled in config");
                    return;
                }
                // 0.8 when the config entry isn't bound.
                _volume = ChamberKitConfig.AudioVolume != null ? ChamberKitConfig.AudioVolume.Value : 0.8f;
                var dir = ChamberFiles.Dir("Audio");
                foreach (var role in ChamberAudioLogic.Roles)
                {
                    LoadRole(dir, role);
                }
                _ready = true;
                var host = new GameObject("ChamberAudioHost");
                Object.DontDestroyOnLoad(host);
                host.hideFlags = HideFlags.HideAndDontSave;
                host.AddComponent<ChamberAudioHost>();
                // Runs once, since later Init calls return at _ready; hooking twice would play
                // every event sound twice.
                Hook();
                log.LogInfo($"[Chamber audio] {Clips.Count}/{ChamberAudioLogic.Roles.Length} sounds loaded from {dir}, volume {_volume:0.00}, output winmm waveOut");
            }
            catch (Exception e)
            {
                log.LogWarning($"[Chamber audio] init failed, custom audio off: {e.Message}");
            }
        }

        private static void LoadRole(string dir, string role)
        {
            // A missing file leaves the role out of Clips, so Play for it returns null.
            var bytes = ChamberFiles.Read("Audio", ChamberAudioLogic.FileName(role));
            if (bytes == null)
            {
                return;
            }
            var wav = ChamberAudioLogic.ParseWav(bytes);
            if (wav == null || wav.FrameCount == 0)
            {
                _log.LogWarning($"[Chamber audio] {role}: not a readable PCM wav, skipped");
                return;
            }
            Clips[role] = wav;
        }

        // plays a loaded role at a world position. roleTrim scales its level, alsoFrom
        // adds a second hearing position summed into the same voice, skipSeconds cuts
        // the start of the clip. Returns null when nothing should sound: not ready,
        // unknown role, throttled, empty after the skip, or silent.
        public static GameObject Play(string role, Vector3 position, float roleTrim = 1f, Vector3? alsoFrom = null,
            float skipSeconds = 0f)
        {
            try
            {
                // The throttle uses unscaled time, so it keeps counting while the game is paused
                // or slowed.
                if (!_ready || !Clips.TryGetValue(role, out var wav) || !Limiter.Allow(role, Time.unscaledTime))
                {
                    return null;
                }
                Gains(position, roleTrim, out var left, out var right);
                if (alsoFrom.HasValue)
                {
                    Gains(alsoFrom.Value, roleTrim, out var leftB, out var rightB);
                    // Two hearing positions add per channel, capped at 1.
                    left = Mathf.Min(1f, left + leftB);
                    right = Mathf.Min(1f, right + rightB);
                }
                wav = ChamberAudioLogic.Skip(wav, skipSeconds);
                if (wav.FrameCount == 0)
                {
                    return null;
                }
                var loop = ChamberAudioLogic.IsLoop(role);
                // an inaudible one-shot is skipped; loops still start
                if (left + right <= 0.001f && !loop)
                {
                    return null;
                }
                // Gains are baked into the PCM here, so the sound doesn't follow a moving camera
                // or source afterwards. Loop roles repeat until the handle is destroyed.
                var stream = WaveStream.Open(ChamberAudioLogic.ToStereo16(wav, left, right), wav.SampleRate, loop, out var result);
                if (stream == null)
                {
                    _log?.LogWarning($"[Chamber audio] waveOut failed for '{role}' (MMRESULT {result})");
                    return null;
                }
                // The returned object is a stop handle: destroying it closes the channel. Its
                // position isn't used for the audio.
                var host = new GameObject("ChamberSound_" + role) { transform = { position = position } };
                host.AddComponent<ChamberSoundHandle>().Stream = stream;
                if (!_loggedPlay)
                {
                    _loggedPlay = true;
                    _log?.LogInfo($"[Chamber audio] first sound '{role}' started via waveOut, gain L {left:0.00} R {right:0.00}");
                }
                return host;
            }
            catch (Exception e)
            {
                _log?.LogWarning($"[Chamber audio] play '{role}' failed: {e.Message}");
                return null;
            }
        }

        public static GameObject PlayAtBody(string role, CharacterBody body)
        {
            return body ? Play(role, body.corePosition) : null;
        }

        public const float FieldTrim = 0.23333333f;

        // several fields can exist at once; the hum plays while any do and follows the
        // one nearest to the camera.
        public static void FieldStarted(Vector3 position)
        {
            // Duplicates are kept; each start needs its own FieldEnded.
            Fields.Add(position);
        }

        public static void FieldEnded(Vector3 position)
        {
            // List.IndexOf compares exact positions. When no entry matches, the oldest one is
            // dropped, so the count still falls by one.
            var index = Fields.IndexOf(position);
            if (index >= 0)
            {
                Fields.RemoveAt(index);
            }
            else if (Fields.Count > 0)
            {
                Fields.RemoveAt(0);
            }
            // If the hum never opened, no closing sound plays. That happens while it still waits
            // on a detonation, or after the open failed.
            if (Fields.Count > 0 || _fieldLoop == null)
            {
                return;
            }
            _fieldLoop.Close();
            _fieldLoop = null;
            // the last field is gone: stop the hum and play its closing sound
            Play("slowfield_end", position, FieldTrim);
        }

        // called every frame: opens the hum when needed and refills it with gains for
        // the field nearest to the camera.
        internal static void TickField()
        {
            if (Fields.Count == 0 || !_ready || !Clips.TryGetValue("slowfield_loop", out var wav))
            {
                return;
            }
            // Nothing is refilled while paused: queued chunks play out, then the device falls
            // silent until time resumes.
            if (Time.timeScale <= 0f)
            {
                return; // paused
            }
            var camera = Camera.main;
            var position = Fields[0];
            if (camera)
            {
                foreach (var f in Fields)
                {
                    // Squared distances order the same as distances, without the square root.
                    if ((f - camera.transform.position).sqrMagnitude < (position - camera.transform.position).sqrMagnitude)
                    {
                        position = f;
                    }
                }
            }
            Gains(position, FieldTrim, out var left, out var right);
            if (_fieldLoop == null)
            {
                // the hum waits until a detonation sound has played out
                if (Time.time < _detonateEnd)
                {
                    return;
                }
                _fieldLoop = LoopStream.Open(wav, out var result);
                if (_fieldLoop == null)
                {
                    _log?.LogWarning($"[Chamber audio] waveOut failed for the field loop (MMRESULT {result})");
                    // With the list empty, the hum isn't tried again until a new field starts, and
                    // later FieldEnded calls find nothing to remove.
                    Fields.Clear(); // do not retry the open every frame
                    return;
                }
            }
            // Called every frame, but it only writes chunks the device has finished, so most calls
            // write nothing.
            _fieldLoop.Pump(left, right);
        }

        // both channel gains for a source: configured volume times the game's volume
        // and the role's trim, then by distance to the main camera and split to the
        // channels along the camera's right axis.
        private static void Gains(Vector3 position, float roleTrim, out float left, out float right)
        {
            // Example: volume 0.8, master 50 and sfx 100 give 0.8 × 0.5 × 1 = 0.4 before the role
            // trim.
            var trim = _volume * GameVolume();
            var gain = ChamberAudioLogic.Gain(trim, roleTrim);
            var camera = Camera.main;
            var distance = 0f;
            var side = 0f;
            if (camera)
            {
                var offset = position - camera.transform.position;
                distance = offset.magnitude;
                // side is the cosine between the camera's right axis and the direction to the
                // source: +1 right, -1 left, 0 ahead or behind. Within 0.01, or with no camera, it
                // stays 0, and without a camera distance stays 0 too.
                side = distance > 0.01f ? Vector3.Dot(camera.transform.right, offset / distance) : 0f;
            }
            ChamberAudioLogic.StereoGains(gain, distance, side, out left, out right);
        }

        // length of a loaded role's audio, 0 if unknown
        private static float Length(string role)
        {
            if (!Clips.TryGetValue(role, out var wav) || wav.SampleRate <= 0)
            {
                return 0f;
            }
            // Example: 88200 frames at 44100 Hz is 2 seconds.
            return (float)wav.FrameCount / wav.SampleRate;
        }

        // the game's master and sfx volume settings, 1 when they can't be read
        private static float GameVolume()
        {
            try
            {
                var c = RoR2.Console.instance;
                if (c == null)
                {
                    return 1f;
                }
                // The convars hold percents as text, parsed with invariant culture. "50" gives
                // 0.5, and the result is clamped to 0..1.
                return Percent(c.FindConVar("volume_master")) * Percent(c.FindConVar("volume_sfx"));
            }
            catch
            {
                return 1f;
            }
        }

        private static float Percent(RoR2.ConVar.BaseConVar convar)
        {
            if (convar == null || !float.TryParse(convar.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                return 1f;
            }
            return Mathf.Clamp01(v / 100f);
        }

        private static void Hook()
        {
            GameObject equip = null;
            // The closure keeps only the latest equip voice.
            ChamberKitEvents.TourDeForceEquipped += b => equip = PlayAtBody("tdf_equip", b);
            ChamberKitEvents.TourDeForceHolstered += b => { if (b) PlayAtBody("take_headhunter", b); };
            // the equip sound stops at the shot
            ChamberKitEvents.TourDeForceShot += (b, _) => { if (equip) Object.Destroy(equip); PlayAtBody("tdf_fire", b); };
            ChamberKitEvents.AnchorPlaced += (_, p) => Play("anchor_place", p);
            // heard at both the start and the end of the teleport
            ChamberKitEvents.RendezvousTeleported += (_, from, to) => Play("teleport", from, 1f, to);
            ChamberKitEvents.TrapPlaced += (_, p) => Play("trademark_place", p);
            // Keyed by exact trap position, so a second acquire at the same spot replaces the
            // entry. A throttled Play stores null, which the cancel check skips.
            var detonating = new Dictionary<Vector3, GameObject>();
            // a trap's detonation sound is cut when the trap is cancelled
            ChamberKitEvents.TrapAcquiring += (_, p) =>
            {
                detonating[p] = Play("trademark_detonate", p);
                // Set even when Play returned null, so the hum still waits out the clip's length.
                _detonateEnd = Time.time + Length("trademark_detonate");
            };
            ChamberKitEvents.TrapCancelled += (_, p) =>
            {
                if (detonating.TryGetValue(p, out var voice))
                {
                    detonating.Remove(p);
                    if (voice)
                    {
                        Object.Destroy(voice);
                    }
                    // Lets the hum open on the next frame.
                    _detonateEnd = 0f;
                }
            };
            // A detonated trap's sound plays to the end; only the link that would cut it is
            // dropped.
            ChamberKitEvents.TrapDetonated += (_, p) => detonating.Remove(p);
        }

        private static ManualLogSource _log;
        private static bool _ready;
        private static bool _loggedPlay;
        private static LoopStream _fieldLoop;
        private static float _detonateEnd;
        private static readonly Dictionary<string, ChamberWav> Clips = new Dictionary<string, ChamberWav>();
        private static readonly ChamberAudioLogic.Throttle Limiter = new ChamberAudioLogic.Throttle();
        // fields currently alive, one hum voice serves them all
        private static readonly List<Vector3> Fields = new List<Vector3>();
        private static float _volume = 0.8f;
    }

    internal sealed class ChamberAudioHost : MonoBehaviour
    {
        private void Update()
        {
            // Drives the field hum every frame; the host survives scene loads.
            ChamberAudio.TickField();
        }
    }

    // a looped waveOut channel fed by hand in three chunks, each refilled with the
    // current gains as the device finishes it, so the hum follows the camera.
    internal sealed class LoopStream
    {
        /// <summary>
        /// Three 0.2 s chunks keep at most 0.6 s queued, which bounds the delay before a gain
        /// change is heard.
        /// </summary>
        private const int Chunks = 3;
        private const float ChunkSeconds = 0.2f;
        private readonly nint[] _headers = new nint[Chunks];
        private readonly byte[][] _buffers = new byte[Chunks][];
        private readonly GCHandle[] _pins = new GCHandle[Chunks];
        private nint _device;
        private ChamberWav _wav;
        private int _cursor;
        private int _next;
        private readonly bool[] _queued = new bool[Chunks];
        private int _frames;

        internal static LoopStream Open(ChamberWav wav, out int result)
        {
            result = WaveStream.OpenDevice(wav.SampleRate, out var device);
            if (result != 0 || wav.FrameCount == 0)
            {
                return null;
            }
            // 0.2s chunks, so a gain change is heard within a few chunks
            var stream = new LoopStream
            {
                _device = device,
                _wav = wav,
                _frames = Math.Max(1, (int)(wav.SampleRate * ChunkSeconds))
            };
            for (var i = 0; i < Chunks; i++)
            {
                // 4 bytes per frame: two 16-bit channels, matching OpenDevice. Example: 44100 Hz
                // gives 8820 frames, or 35280 bytes.
                stream._buffers[i] = new byte[stream._frames * 4];
                // Pinned so the address in the header stays valid while the device reads it; freed
                // in Close.
                stream._pins[i] = GCHandle.Alloc(stream._buffers[i], GCHandleType.Pinned);
                // Not a device loop: looping comes from refilling, so each chunk can take new
                // gains.
                stream._headers[i] = WaveStream.NewHeader(stream._pins[i].AddrOfPinnedObject(), stream._buffers[i].Length, false);
                WaveStream.Prepare(device, stream._headers[i]);
            }
            return stream;
        }

        internal void Pump(float left, float right)
        {
            // A chunk is refilled when it was never queued or the device has flagged it done.
            // Chunks go out in ring order, so _next is always the oldest, and the loop ends at the
            // first chunk still playing.
            while (!_queued[_next] || WaveStream.IsDone(_headers[_next]))
            {
                Fill(_buffers[_next], left, right);
                WaveStream.Write(_device, _headers[_next]);
                _queued[_next] = true;
                _next = (_next + 1) % Chunks;
            }
        }

        private void Fill(byte[] buffer, float left, float right)
        {
            var chunk = new ChamberWav { Channels = _wav.Channels, SampleRate = _wav.SampleRate, Samples = new float[_frames * _wav.Channels] };
            for (var frame = 0; frame < _frames; frame++)
            {
                // One frame at a time, with _cursor wrapping at the clip's end. The loop stays
                // seamless across chunks, and a clip shorter than a chunk repeats inside it.
                Array.Copy(_wav.Samples, _cursor * _wav.Channels, chunk.Samples, frame * _wav.Channels, _wav.Channels);
                _cursor = (_cursor + 1) % _wav.FrameCount;
            }
            Buffer.BlockCopy(ChamberAudioLogic.ToStereo16(chunk, left, right), 0, buffer, 0, buffer.Length);
        }

        internal void Close()
        {
            // Reset and close come before unpinning, so the device no longer reads the buffers
            // when they are freed.
            WaveStream.CloseDevice(_device, _headers);
            _device = IntPtr.Zero;
            for (var i = 0; i < Chunks; i++)
            {
                if (_pins[i].IsAllocated)
                {
                    _pins[i].Free();
                }
            }
        }
    }

    internal sealed class ChamberSoundHandle : MonoBehaviour
    {
        internal WaveStream Stream;

        private void Update()
        {
            // Polled every frame. A looped stream repeats int.MaxValue times, so in practice it
            // lasts until the object is destroyed.
            if (Stream == null || Stream.Done)
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            // Runs on any destruction, including a scene change or a caller stopping the sound, so
            // the device is closed with the object.
            Stream?.Close();
            Stream = null;
        }
    }

    // one winmm waveOut channel per sound: open the device, prepare a header over the
    // pinned pcm, write it once, and close with the host object when it is done.
    internal sealed class WaveStream
    {
        /// <summary>
        /// WAVE_MAPPER lets the system choose the output device.
        /// </summary>
        private const uint WaveMapper = 0xFFFFFFFF;
        private const int HeaderSize = 48; // WAVEHDR is 48 bytes on x64
        private const uint WhdrDone = 0x00000001;
        private const uint WhdrBeginLoop = 0x00000004;
        private const uint WhdrEndLoop = 0x00000008;

        [DllImport("winmm.dll")]
        private static extern int waveOutOpen(out nint hwo, uint device, ref WaveFormatEx fmt, nint cb, nint inst, uint flags);

        [DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(nint hwo, nint hdr, int size);

        [DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(nint hwo, nint hdr, int size);

        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(nint hwo, nint hdr, int size);

        [DllImport("winmm.dll")]
        private static extern int waveOutReset(nint hwo);

        [DllImport("winmm.dll")]
        private static extern int waveOutClose(nint hwo);

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormatEx
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        private nint _device;
        private nint _header;
        private GCHandle _pin;

        // 16-bit stereo PCM at the clip's own rate
        internal static int OpenDevice(int rate, out nint device)
        {
            // Block align 4 is 2 channels × 2 bytes; bytes per second is rate × 4, e.g. 176400 at
            // 44100 Hz.
            var fmt = new WaveFormatEx
            {
                wFormatTag = 1,
                nChannels = 2,
                nSamplesPerSec = (uint)rate,
                wBitsPerSample = 16,
                nBlockAlign = 4,
                nAvgBytesPerSec = (uint)(rate * 4),
                cbSize = 0
            };
            // No callback (null, flags 0): completion is found by polling the done flag.
            return waveOutOpen(out device, WaveMapper, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
        }

        // a zeroed WAVEHDR over the data; a looped header repeats until the device is reset
        internal static nint NewHeader(nint data, int length, bool loop)
        {
            var hdr = Marshal.AllocHGlobal(HeaderSize);
            // 48 is a multiple of 4, so four-byte writes clear the whole header.
            for (var i = 0; i < HeaderSize; i += 4)
            {
                Marshal.WriteInt32(hdr, i, 0);
            }
            // Offsets follow the x64 layout: lpData 0, dwBufferLength 8, dwFlags 24, dwLoops 28.
            Marshal.WriteIntPtr(hdr, 0, data); // lpData
            Marshal.WriteInt32(hdr, 8, length); // dwBufferLength
            // dwFlags and dwLoops
            Marshal.WriteInt32(hdr, 24, loop ? (int)(WhdrBeginLoop | WhdrEndLoop) : 0);
            Marshal.WriteInt32(hdr, 28, loop ? int.MaxValue : 0);
            return hdr;
        }

        internal static int Prepare(nint device, nint header)
        {
            return waveOutPrepareHeader(device, header, HeaderSize);
        }

        internal static int Write(nint device, nint header)
        {
            return waveOutWrite(device, header, HeaderSize);
        }

        internal static bool IsDone(nint header)
        {
            // dwFlags sits at offset 24.
            return (Marshal.ReadInt32(header, 24) & WhdrDone) != 0;
        }

        // reset returns every queued buffer, then the headers are unprepared and freed
        internal static void CloseDevice(nint device, nint[] headers)
        {
            if (device != IntPtr.Zero)
            {
                // A header can only be unprepared once the device has returned it, hence the reset
                // first.
                waveOutReset(device);
            }
            for (var i = 0; i < headers.Length; i++)
            {
                if (headers[i] == IntPtr.Zero)
                {
                    continue;
                }
                if (device != IntPtr.Zero)
                {
                    waveOutUnprepareHeader(device, headers[i], HeaderSize);
                }
                Marshal.FreeHGlobal(headers[i]);
                headers[i] = IntPtr.Zero;
            }
            if (device != IntPtr.Zero)
            {
                waveOutClose(device);
            }
        }

        /// <summary>
        /// A closed or never-opened stream counts as done.
        /// </summary>
        internal bool Done => _header == IntPtr.Zero || (Marshal.ReadInt32(_header, 24) & WhdrDone) != 0;

        internal static WaveStream Open(byte[] pcm, int rate, bool loop, out int result)
        {
            result = OpenDevice(rate, out var device);
            if (result != 0)
            {
                return null;
            }
            // pcm stays pinned for the stream's life, since the device reads it in place.
            var stream = new WaveStream { _device = device, _pin = GCHandle.Alloc(pcm, GCHandleType.Pinned) };
            stream._header = NewHeader(stream._pin.AddrOfPinnedObject(), pcm.Length, loop);
            result = Prepare(device, stream._header);
            if (result == 0)
            {
                result = Write(device, stream._header);
            }
            if (result != 0)
            {
                // Close releases the device, header and pin after any failed step.
                stream.Close();
                return null;
            }
            return stream;
        }

        internal void Close()
        {
            CloseDevice(_device, new[] { _header });
            _device = IntPtr.Zero;
            _header = IntPtr.Zero;
            if (_pin.IsAllocated)
            {
                _pin.Free();
            }
        }

    }
}
