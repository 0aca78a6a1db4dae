/*
 * Shared helpers for the mod. SoundKit builds short mono clips from math by name and caches them,
 * loads 16-bit WAV files from a folder, and plays clips at a world point, through one flat source
 * on the player's head, or as looping ambiences that callers drive by volume. ControllerInput
 * finds controller buttons by reflection from lists of candidate method names and turns held
 * states into once-per-frame press edges. MenuBuilder ties each BoneMenu option to a
 * MelonPreferences entry and saves on every change. NotifyHelper sends BoneLib notifications,
 * logging failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;
using Math = System.Math;

namespace Vitals
{
    // ============================================================
    //  SOUND
    // ============================================================
    internal static class SoundKit
    {
        /// <summary>
        /// Sample rate for every synthesized clip, and the fallback rate for a WAV with no "fmt "
        /// chunk. Durations below are seconds times this rate; for example 0.12 s gives
        /// (int)(44100*0.12) = 5292 samples.
        /// </summary>
        public const int Rate = 44100;
        /// <summary>
        /// Clips keyed by name. Get also tests for null because a destroyed Unity object compares
        /// equal to null; the clip is then rebuilt and its entry overwritten.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _clips = new();
        /// <summary>
        /// Constant seed, but all noisy clips draw from this one stream, so a clip's samples depend
        /// on which clips were built before it.
        /// </summary>
        private static readonly System.Random _rnd = new(4242);

        /// <summary>
        /// Uniform value in [-1, 1).
        /// </summary>
        private static float Noise() => (float)(_rnd.NextDouble() * 2 - 1);

        /// <summary>
        /// Creates a mono, non-streamed clip at Rate, copies the samples in through an Il2Cpp
        /// array, and caches the clip under key.
        /// </summary>
        private static AudioClip Build(string key, float[] data)
        {
            var clip = AudioClip.Create(key, data.Length, 1, Rate, false);
            clip.SetData(new Il2CppStructArray<float>(data), 0);
            _clips[key] = clip;
            return clip;
        }

        /// <summary>
        /// Linear fade-in over attack seconds times linear fade-out over release seconds before the
        /// end; the 0.0005 floor avoids dividing by zero. For beep (n=5292, attack 0.004): at i=88,
        /// t≈0.002 and the gain is about 0.5.
        /// </summary>
        private static float Env(int i, int n, float attack, float release)
        {
            var t = i / (float)Rate;
            var left = (n - i) / (float)Rate;
            return Mathf.Clamp01(t / Mathf.Max(0.0005f, attack)) * Mathf.Clamp01(left / Mathf.Max(0.0005f, release));
        }

        /// <summary>
        /// Returns the cached clip, or synthesizes one for a known name. Unknown names return null
        /// and are not cached, so callers must check for null.
        /// </summary>
        public static AudioClip Get(string name)
        {
            if (_clips.TryGetValue(name, out var cached) && cached != null) return cached;

            switch (name)
            {
                case "beep":
                {
                    int n = (int)(Rate * 0.12f);
                    var d = new float[n];
                    for (int i = 0; i < n; i++)
                        d[i] = Mathf.Sin(2 * Mathf.PI * 1100f * i / Rate) * 0.45f * Env(i, n, 0.004f, 0.04f);
                    return Build(name, d);
                }
                case "blip":
                {
                    int n = (int)(Rate * 0.07f);
                    var d = new float[n];
                    for (int i = 0; i < n; i++)
                        d[i] = Mathf.Sin(2 * Mathf.PI * 1700f * i / Rate) * 0.4f * Env(i, n, 0.002f, 0.03f);
                    return Build(name, d);
                }
                case "chime":
                {
                    int n = (int)(Rate * 0.9f);
                    var d = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        d[i] = (Mathf.Sin(2 * Mathf.PI * 880f * t) + 0.5f * Mathf.Sin(2 * Mathf.PI * 1320f * t)) * 0.25f * Mathf.Exp(-t * 4f);
                    }
                    return Build(name, d);
                }
                case "thud":
                {
                    int n = (int)(Rate * 0.35f);
                    var d = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        d[i] = Mathf.Sin(2 * Mathf.PI * (70f - t * 60f) * t) * 0.9f * Mathf.Exp(-t * 14f);
                    }
                    return Build(name, d);
                }
                case "footstep":
                {
                    int n = (int)(Rate * 0.22f);
                    var d = new float[n];
                    float low = 0;
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        low = Mathf.Lerp(low, Noise(), 0.07f); // heavy filter on noise
                        // Filtered noise gives the soft scuff and the 55 Hz sine adds a low body.
                        // exp(-20t) leaves about 1% of the level at the 0.22 s end.
                        d[i] = (low * 3.2f + Mathf.Sin(2 * Mathf.PI * 55f * t) * 0.5f) * 0.55f * Mathf.Exp(-t * 20f);
                    }
                    return Build(name, d);
                }
                case "heartbeat":
                {
                    int n = (int)(Rate * 0.9f);
                    var d = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        float lub = Mathf.Sin(2 * Mathf.PI * 52f * t) * Mathf.Exp(-t * 22f);
                        // The second beat starts 0.26 s after the first and is 0.75 as loud;
                        // before that point it contributes nothing.
                        float tt = t - 0.26f;
                        float dub = tt > 0 ? Mathf.Sin(2 * Mathf.PI * 46f * tt) * Mathf.Exp(-tt * 26f) * 0.75f : 0;
                        d[i] = (lub + dub) * 0.9f;
                    }
                    return Build(name, d);
                }
                case "breath":
                {
                    int n = (int)(Rate * 2.4f);
                    var d = new float[n];
                    float low = 0;
                    for (int i = 0; i < n; i++)
                    {
                        // Here t is the fraction of the clip (0..1) rather than seconds, so
                        // sin²(πt) rises and falls once over the whole 2.4 s and peaks at the
                        // middle.
                        float t = i / (float)n;
                        low = Mathf.Lerp(low, Noise(), 0.18f);
                        d[i] = low * 0.5f * Mathf.Sin(Mathf.PI * t) * Mathf.Sin(Mathf.PI * t);
                    }
                    return Build(name, d);
                }
                case "whisper":
                {
                    int n = (int)(Rate * 2.2f);
                    var d = new float[n];
                    float low = 0, low2 = 0;
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        float a = Noise();
                        // Two chained low-passes. Subtracting the smoother low2 from low at the
                        // sample line keeps only the band between them, which gives a hiss with no
                        // rumble.
                        low = Mathf.Lerp(low, a, 0.35f);
                        low2 = Mathf.Lerp(low2, low, 0.5f);
                        // Clamp01(sin(9t)*1.6) is zero on each negative half-cycle, so it cuts the
                        // hiss into bursts about 0.7 s apart (2π/9). The second factor slowly
                        // swells and thins them.
                        float voiced = Mathf.Clamp01(Mathf.Sin(t * 9f) * 1.6f) * Mathf.Clamp01(Mathf.Sin(t * 2.3f + 1f) + 0.4f);
                        d[i] = (low - low2) * 2.2f * voiced * Env(i, n, 0.3f, 0.6f) * 0.8f;
                    }
                    return Build(name, d);
                }
                case "static":
                {
                    int n = (int)(Rate * 0.5f);
                    var d = new float[n];
                    for (int i = 0; i < n; i++) d[i] = Noise() * 0.35f * Env(i, n, 0.01f, 0.1f);
                    return Build(name, d);
                }
                case "thunder":
                {
                    int n = (int)(Rate * 3.5f);
                    var d = new float[n];
                    float low = 0;
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        // A lerp factor of 0.012 smooths the noise heavily into a deep rumble. The
                        // 14x gain brings that quiet result back to a usable level.
                        low = Mathf.Lerp(low, Noise(), 0.012f);
                        d[i] = low * 14f * Mathf.Exp(-t * 1.1f) * (0.6f + 0.4f * Mathf.Sin(t * 13f));
                    }
                    return Build(name, d);
                }
                case "creak":
                {
                    int n = (int)(Rate * 1.1f);
                    var d = new float[n];
                    float phase = 0;
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        float f = 180f + 80f * Mathf.Sin(t * 7f) + 120f * t;
                        // Frequency changes every sample, so the phase is accumulated in cycles
                        // instead of computed as f*t, which keeps the waveform continuous. Repeat
                        // then maps it to a -1..1 sawtooth.
                        phase += f / Rate;
                        float saw = (Mathf.Repeat(phase, 1f) * 2f - 1f);
                        d[i] = saw * 0.25f * Env(i, n, 0.15f, 0.4f) * (0.5f + 0.5f * Mathf.Sin(t * 31f));
                    }
                    return Build(name, d);
                }
                case "drone":
                {
                    int n = Rate * 6;
                    var d = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        // Three summed partials with a slow swell. sin(2πt/3) has a 3 s period, so
                        // the 6 s clip holds two whole periods when it loops.
                        d[i] = (Mathf.Sin(2 * Mathf.PI * 55f * t) + 0.6f * Mathf.Sin(2 * Mathf.PI * 82.4f * t + 1f) + 0.4f * Mathf.Sin(2 * Mathf.PI * 110.5f * t))
                               * 0.2f * (0.8f + 0.2f * Mathf.Sin(t * Mathf.PI * 2f / 3f));
                    }
                    return Build(name, d);
                }
                case "hum":
                {
                    int n = Rate * 2;
                    var d = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        d[i] = (Mathf.Sin(2 * Mathf.PI * 120f * t) * 0.5f + Mathf.Sin(2 * Mathf.PI * 240f * t) * 0.25f) * 0.18f;
                    }
                    return Build(name, d);
                }
                case "wind":
                {
                    int n = Rate * 8;
                    var d = new float[n];
                    float low = 0;
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        low = Mathf.Lerp(low, Noise(), 0.02f + 0.012f * Mathf.Sin(t * 0.8f));
                        float swell = 0.55f + 0.45f * Mathf.Sin(t * 0.9f + 1f);
                        // Min(i, n-i) over Rate/2 (22050 samples) fades the clip in and out over
                        // half a second at each end. The lerp factor itself wanders, so the
                        // noise's brightness drifts.
                        d[i] = low * 6f * swell * Mathf.Clamp01(Mathf.Min(i, n - i) / (float)(Rate / 2)) * 0.5f;
                    }
                    return Build(name, d);
                }
                case "rain":
                {
                    int n = Rate * 4;
                    var d = new float[n];
                    float prev = 0;
                    for (int i = 0; i < n; i++)
                    {
                        float a = Noise();
                        // The difference between successive noise values tilts the noise toward
                        // high frequencies for a hiss. Both ends fade over 0.3 s.
                        d[i] = (a - prev) * 0.28f * Mathf.Clamp01(Mathf.Min(i, n - i) / (Rate * 0.3f));
                        prev = a;
                    }
                    return Build(name, d);
                }
                case "crickets":
                {
                    int n = Rate * 4;
                    var d = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        // sin*3 clamped to 0..1 makes near-square gates: 14 Hz chirps within
                        // groups that repeat at 1.1 Hz. The 4300 Hz tone only sounds where both
                        // gates are open.
                        float gate = Mathf.Clamp01(Mathf.Sin(t * Mathf.PI * 2 * 14f) * 3f) * Mathf.Clamp01(Mathf.Sin(t * Mathf.PI * 2 * 1.1f) * 3f);
                        d[i] = Mathf.Sin(2 * Mathf.PI * 4300f * t) * 0.07f * gate * Mathf.Clamp01(Mathf.Min(i, n - i) / (float)(Rate / 5));
                    }
                    return Build(name, d);
                }
                case "sting":
                {
                    int n = (int)(Rate * 1.4f);
                    var d = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        // Pitch falls from 2300 Hz at t=0 toward 900 Hz, with noise mixed in.
                        float f = 900f + 1400f * Mathf.Exp(-t * 3f);
                        d[i] = (Mathf.Sin(2 * Mathf.PI * f * t) * 0.35f + Noise() * 0.25f) * Mathf.Exp(-t * 2.4f);
                    }
                    return Build(name, d);
                }
                case "scare":
                {
                    int n = (int)(Rate * 1.6f);
                    var d = new float[n];
                    float low = 0;
                    for (int i = 0; i < n; i++)
                    {
                        float t = i / (float)Rate;
                        low = Mathf.Lerp(low, Noise(), 0.5f);
                        // 190 Hz and 197 Hz beat against each other, so the level wobbles 7 times
                        // a second under the noise.
                        d[i] = (low * 0.9f + Mathf.Sin(2 * Mathf.PI * 190f * t) * 0.5f + Mathf.Sin(2 * Mathf.PI * 197f * t) * 0.5f) * 0.55f * Mathf.Exp(-t * 1.8f);
                    }
                    return Build(name, d);
                }
            }
            return null;
        }

        // --- WAV from disk (any sample rate, mono/stereo, 16-bit PCM) ---
        public static AudioClip FromWav(string path)
        {
            // Reads the whole file and walks RIFF chunks from offset 12, which is past the 4-byte
            // "RIFF" id, the size field and the form type.
            try
            {
                var bytes = File.ReadAllBytes(path);
                // Defaults hold when no "fmt " chunk comes before "data": mono, 16-bit, Rate.
                int p = 12, ch = 1, bits = 16, rate = Rate, dataOff = -1, dataLen = 0;
                while (p + 8 <= bytes.Length)
                {
                    string id = Encoding.ASCII.GetString(bytes, p, 4);
                    int len = BitConverter.ToInt32(bytes, p + 4);
                    if (id == "fmt ")
                    {
                        // Offsets within the chunk: the 8-byte header, then the format tag at +8,
                        // channels at +10, sample rate at +12 and bits per sample at +22.
                        ch = BitConverter.ToInt16(bytes, p + 10);
                        rate = BitConverter.ToInt32(bytes, p + 12);
                        bits = BitConverter.ToInt16(bytes, p + 22);
                    }
                    else if (id == "data")
                    {
                        dataOff = p + 8;
                        // Clamps the declared length to the bytes actually present, so a truncated
                        // file still loads what it has.
                        dataLen = Math.Min(len, bytes.Length - dataOff);
                        break;
                    }
                    // Skips header and body. RIFF pads odd-length chunks by one byte, which len &
                    // 1 adds.
                    p += 8 + len + (len & 1);
                }
                // Only 16-bit samples are decoded. No data chunk or any other bit depth returns
                // null.
                if (dataOff < 0 || bits != 16) return null;
                // Two bytes per sample per channel. A 176400-byte stereo block gives 176400/4 =
                // 44100 frames.
                int frames = dataLen / (2 * ch);
                var d = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    float s = 0f;
                    // Averages the channels into mono; dividing by 32768 scales the samples to
                    // [-1, 1).
                    for (int c = 0; c < ch; c++) s += BitConverter.ToInt16(bytes, dataOff + (i * ch + c) * 2) / 32768f;
                    d[i] = s / ch;
                }
                // Uses the file's own sample rate, so pitch is kept. These clips are not cached.
                var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, 1, rate, false);
                clip.SetData(new Il2CppStructArray<float>(d), 0);
                return clip;
            }
            catch (Exception e) { ModHelpers.Warn("wav " + path, e.Message); return null; }
        }

        /// <summary>
        /// Loads every .wav in a folder under ModHelpers.Dir and creates the folder if it is
        /// missing. Files that fail are skipped, and each call decodes everything again into new
        /// clips.
        /// </summary>
        public static List<AudioClip> Folder(string folder)
        {
            var list = new List<AudioClip>();
            try
            {
                var dir = Path.Combine(ModHelpers.Dir, folder);
                Directory.CreateDirectory(dir);
                foreach (var f in Directory.GetFiles(dir, "*.wav"))
                {
                    var c = FromWav(f);
                    if (c != null) list.Add(c);
                }
            }
            catch (Exception e) { ModHelpers.Warn("folder " + folder, e.Message); }
            return list;
        }

        // --- playback ---
        public static void At(string name, Vector3 pos, float vol = 1f)
        {
            // Volume is clamped to 0..1. Any exception is swallowed so that a sound failure never
            // reaches gameplay code.
            try { var c = Get(name); if (c != null) AudioSource.PlayClipAtPoint(c, pos, Mathf.Clamp01(vol)); }
            catch (Exception) { }
        }
        public static void At(AudioClip c, Vector3 pos, float vol = 1f)
        {
            try { if (c != null) AudioSource.PlayClipAtPoint(c, pos, Mathf.Clamp01(vol)); }
            catch (Exception) { }
        }

        private static AudioSource _ui;
        /// <summary>
        /// One lazily made non-spatial source, hidden and kept across scene loads. It is recreated
        /// if Unity has destroyed it.
        /// </summary>
        private static AudioSource Ui()
        {
            if (_ui == null)
            {
                var go = new GameObject("kit_audio");
                go.hideFlags = HideFlags.HideAndDontSave;
                _ui = go.AddComponent<AudioSource>();
                _ui.spatialBlend = 0f;
                _ui.playOnAwake = false;
            }
            // parent to the head so it is heard wherever the player stands
            var head = Player.Head;
            // Reparenting is checked on every call so the source follows a new head. Passing false
            // keeps its local transform, so it stays at the head.
            if (head != null && _ui.transform.parent != head) _ui.transform.SetParent(head, false);
            return _ui;
        }
        /// <summary>
        /// PlayOneShot lets several sounds overlap on the single shared source.
        /// </summary>
        public static void Flat(string name, float vol = 1f)
        {
            try { var c = Get(name); if (c != null) Ui().PlayOneShot(c, Mathf.Clamp01(vol)); }
            catch (Exception) { }
        }
        public static void Flat(AudioClip c, float vol = 1f)
        {
            try { if (c != null) Ui().PlayOneShot(c, Mathf.Clamp01(vol)); }
            catch (Exception) { }
        }

        // --- looping ambiences, controlled by volume 0..1 ---
        private static readonly Dictionary<string, AudioSource> _loops = new();
        /// <summary>
        /// Meant to be called repeatedly with a target volume. Each name gets one looping,
        /// non-spatial source, created on first use even at zero volume. Above 0.001 the source
        /// plays if stopped; at or below it pauses.
        /// </summary>
        public static void Loop(string name, float vol)
        {
            try
            {
                if (!_loops.TryGetValue(name, out var src) || src == null)
                {
                    var clip = Get(name);
                    if (clip == null) return;
                    var go = new GameObject("kit_loop_" + name);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    src = go.AddComponent<AudioSource>();
                    src.clip = clip; src.loop = true; src.spatialBlend = 0f; src.playOnAwake = false;
                    _loops[name] = src;
                }
                var head = Player.Head;
                if (head != null && src.transform.parent != head) src.transform.SetParent(head, false);
                src.volume = Mathf.Clamp01(vol);
                if (vol > 0.001f && !src.isPlaying) src.Play();
                else if (vol <= 0.001f && src.isPlaying) src.Pause();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Pauses the loops without destroying them. A later Loop call with audible volume starts
        /// them again.
        /// </summary>
        public static void StopLoops()
        {
            foreach (var kv in _loops)
                try { if (kv.Value != null && kv.Value.isPlaying) kv.Value.Pause(); } catch (Exception) { }
        }
    }

    // ============================================================
    //  CONTROLLER INPUT (reflection, tolerant of button naming)
    // ============================================================
    internal static class ControllerInput
    {
        /// <summary>
        /// Indexed by (int)Btn, so the row order must match Btn's numeric values; row 0 is empty
        /// for None. Candidate names are tried in order, and the first that reads as pressed wins.
        /// </summary>
        private static readonly string[][] Names =
        {
            new string[0],
            new[] { "GetAButton" },
            new[] { "GetBButton" },
            new[] { "GetThumbStick" },
            new[] { "GetPrimaryInteractionButton", "GetTrigger" },
            new[] { "GetSecondaryInteractionButton", "GetGrip" },
            new[] { "GetMenuButton", "GetMenuTap" },
        };
        /// <summary>
        /// Keyed by runtime type name plus method name. A null result is stored too, so a missing
        /// method is not looked up again.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> _methods = new();
        /// <summary>
        /// _prev holds the last held state seen by Down; _down holds the edge result for the frame
        /// stored in _frame.
        /// </summary>
        private static readonly Dictionary<int, bool> _prev = new(), _down = new();
        private static readonly Dictionary<int, int> _frame = new();
        /// <summary>
        /// Limits the missing-button warning to one per session across all buttons.
        /// </summary>
        private static bool _reported;

        /// <summary>
        /// Returned as object so methods are found on the runtime type by reflection.
        /// </summary>
        private static object Ctrl(bool right) =>
            right ? Player.RightController : Player.LeftController;

        private static bool ReadOne(object ctrl, string name)
        {
            if (ctrl == null) return false;
            string key = ctrl.GetType().FullName + "." + name;
            if (!_methods.TryGetValue(key, out var m))
            {
                m = ctrl.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                _methods[key] = m;
            }
            if (m == null) return false;
            try
            {
                var r = m.Invoke(ctrl, null);
                if (r is bool b) return b;
                // Analog inputs count as held above 0.6, so a value of 0.5 reads as false.
                if (r is float f) return f > 0.6f;        // trigger / grip give a float
                return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// True if any candidate method on the chosen controller returns pressed. If none did, it
        /// checks once whether any candidate exists at all and warns if none does.
        /// </summary>
        public static bool Held(bool right, Btn b)
        {
            if (b == Btn.None) return false;
            var ctrl = Ctrl(right);
            var names = Names[(int)b];
            foreach (var fn in names) if (ReadOne(ctrl, fn)) return true;
            if (!_reported && ctrl != null && names.Length > 0)
            {
                bool exists = false;
                foreach (var fn in names) if (ctrl.GetType().GetMethod(fn, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null) exists = true;
                if (!exists)
                {
                    _reported = true;
                    ModHelpers.Log.Warning("Controller button '" + b.ToString() + "' was not found on " + ctrl.GetType().Name + " - use the menu's 'Log controller buttons' and send me the list.");
                }
            }
            return false;
        }

        // edge-detect, once per frame per button
        public static bool Down(bool right, Btn b)
        {
            // Packs the side into bit 8 and the button into the low bits; right with button 4
            // gives 256|4 = 260. This only works while button values stay below 256.
            int key = (right ? 1 : 0) << 8 | (int)b;
            int f = Time.frameCount;
            // A second call in the same frame returns the stored result, so every caller sees the
            // same press.
            if (_frame.TryGetValue(key, out int last) && last == f) return _down[key];
            bool now = Held(right, b);
            _prev.TryGetValue(key, out bool was);
            _prev[key] = now;
            _frame[key] = f;
            // True only on the frame a button goes from up to down. State updates only when Down
            // is called, so after a gap the comparison is with the last state seen.
            _down[key] = now && !was;
            return _down[key];
        }

        /// <summary>
        /// Looks the method up on every call with no cache. Any failure returns zero.
        /// </summary>
        public static Vector2 Stick(bool right)
        {
            try
            {
                var ctrl = Ctrl(right);
                if (ctrl == null) return Vector2.zero;
                var m = ctrl.GetType().GetMethod("GetThumbStickAxis", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (m == null) return Vector2.zero;
                var r = m.Invoke(ctrl, null);
                return r is Vector2 v ? v : Vector2.zero;
            }
            catch (Exception) { return Vector2.zero; }
        }

        // One-shot dump: every Get*() with no parameters and its current value.
        public static void Dump()
        {
            // Checks the left controller first, then the right. Only methods whose names contain
            // an input-like keyword are logged, and a value that throws shows as "?".
            foreach (bool right in new[] { false, true })
            {
                var ctrl = Ctrl(right);
                if (ctrl == null) { ModHelpers.Log.Msg((right ? "right" : "left") + " controller: none"); continue; }
                ModHelpers.Log.Msg("---- " + (right ? "right" : "left") + " controller: " + ctrl.GetType().FullName);
                foreach (var m in ctrl.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (!m.Name.StartsWith("Get") || m.GetParameters().Length != 0) continue;
                    var n = m.Name;
                    if (n.IndexOf("Button", StringComparison.OrdinalIgnoreCase) < 0 &&
                        n.IndexOf("Axis", StringComparison.OrdinalIgnoreCase) < 0 &&
                        n.IndexOf("Stick", StringComparison.OrdinalIgnoreCase) < 0 &&
                        n.IndexOf("Grip", StringComparison.OrdinalIgnoreCase) < 0 &&
                        n.IndexOf("Trigger", StringComparison.OrdinalIgnoreCase) < 0 &&
                        n.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string val = "?";
                    try { val = Convert.ToString(m.Invoke(ctrl, null), System.Globalization.CultureInfo.InvariantCulture); } catch (Exception) { }
                    ModHelpers.Log.Msg("  " + n + " = " + val);
                }
            }
        }
    }

    // ============================================================
    //  BONEMENU HELPERS
    // ============================================================
    internal static class MenuBuilder
    {
        /// <summary>
        /// Every page and option below is created on the given page.
        /// </summary>
        public static Page Root(string name, Color c) => Page.Root.CreatePage(name, c, 0, true);
        public static Page Sub(Page p, string name, Color c) => p.CreatePage(name, c, 0, true);

        /// <summary>
        /// Each option starts at the entry's current value. On every change it writes the entry and
        /// saves all MelonPreferences.
        /// </summary>
        public static FloatElement FloatOption(Page p, string name, MelonPreferences_Entry<float> e, float inc, float min, float max)
            => p.CreateFloat(name, Color.white, e.Value, inc, min, max, v => { e.Value = v; MelonPreferences.Save(); });
        public static IntElement IntOption(Page p, string name, MelonPreferences_Entry<int> e, int inc, int min, int max)
            => p.CreateInt(name, Color.white, e.Value, inc, min, max, v => { e.Value = v; MelonPreferences.Save(); });
        public static BoolElement BoolOption(Page p, string name, MelonPreferences_Entry<bool> e, Action<bool> also = null)
            => p.CreateBool(name, Color.white, e.Value, v => { e.Value = v; MelonPreferences.Save(); also?.Invoke(v); });
        /// <summary>
        /// The enum is stored as an int: Enum.ToObject turns the saved int into a T for display,
        /// and the callback gets the saved int back.
        /// </summary>
        public static EnumElement EnumOption<T>(Page p, string name, MelonPreferences_Entry<int> e, Action<int> also = null) where T : struct, IConvertible
            => p.CreateEnum(name, Color.white, (Enum)Enum.ToObject(typeof(T), e.Value), v => { e.Value = Convert.ToInt32(v); MelonPreferences.Save(); also?.Invoke(e.Value); });
        public static FunctionElement FunctionOption(Page p, string name, Color c, Action a) => p.CreateFunction(name, c, a);
    }

    internal static class NotifyHelper
    {
        /// <summary>
        /// Popups last at least one second. Failures are logged through ModHelpers.Warn and are not
        /// thrown.
        /// </summary>
        public static void Send(string title, string message, Color c, float seconds = 3f, NotificationType type = NotificationType.Information)
        {
            try
            {
                Notifier.Send(new Notification()
                {
                    Title = new NotificationText(title, c, true),
                    Message = new NotificationText(message, Color.white, true),
                    ShowTitleOnPopup = true,
                    PopupLength = Mathf.Max(1f, seconds),
                    Type = type
                });
            }
            catch (Exception e) { ModHelpers.Warn("notify", e.Message); }
        }
    }
}
