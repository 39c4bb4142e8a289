/*
 * Builds short mono sound effects from synthesized samples at 44100 Hz and plays them through one
 * shared non-spatial AudioSource. Each public effect names a clip, Get runs its generator (built
 * from Tone, Thump, Noise, Sweep, Mix and Concat) only on the first request and caches the
 * AudioClip, and Play then adds pitch jitter and volume scaling. Init must run before any effect
 * is heard, since Play returns silently while the source is null. Typing sounds use a configured
 * game clip if one is found, then clips read by reflection from TruckScreenText objects, and
 * otherwise a synthesized blip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SkinTrade;

internal static class Sfx
{
    /// <summary>
    /// Sample rate for every buffer and for AudioClip.Create, so Buffer lengths and the time t
    /// inside every generator depend on it.
    /// </summary>
    private const int Rate = 44100;
    public const float PrinterLead = 0.3f;
    public const float PrinterPrint = 0.15f;
    public const float PrinterFeed = 0.06f;
    /// <summary>
    /// Each printed line is one PrintLine plus one Feed segment, so 0.15 + 0.06 = 0.21 s.
    /// A 3-line clip lasts 0.3 + 3 × 0.21 + 0.25 = 1.18 s.
    /// </summary>
    public const float PrinterLine = PrinterPrint + PrinterFeed;
    /// <summary>
    /// Feed segment appended after the last printed line.
    /// </summary>
    public const float PrinterTail = 0.25f;
    private static AudioSource _src;
    /// <summary>
    /// Keys are effect names; Printer adds the line count to its key, so each count is cached as
    /// its own clip.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
    /// <summary>
    /// A fixed seed repeats the same noise sequence each run, but all generators draw from this one
    /// stream, so a clip's noise depends on which clips were built before it.
    /// </summary>
    private static readonly System.Random _rng = new System.Random(42);
    private static AudioClip _gameClip;
    private static bool _searched;
    /// <summary>
    /// Starts far in the past so the first TypeTick passes the throttle.
    /// </summary>
    private static float _lastTick = -9f;
    private static bool _logged;

    private static AudioClip[] _truckTyping;
    private static float _truckTypingVolume = 1f;
    /// <summary>
    /// Starts far in the past so the first TypeClip call searches at once; later searches wait at
    /// least 5 s between tries.
    /// </summary>
    private static float _truckSearchAt = -99f;

    public static void Init(GameObject host)
    {
        // ignoreListenerPause keeps effects audible while AudioListener is paused.
        _src = host.AddComponent<AudioSource>();
        _src.playOnAwake = false;
        _src.spatialBlend = 0f;
        _src.ignoreListenerPause = true;
    }

    public static void Type(float pitch = 1f)
    {
        Play(TypeClip(), pitch, TypeVolume());
    }

    public static void TypeTick()
    {
        // Drops any tick that comes within 28 ms of unscaled time of the last accepted one;
        // dropped ticks are not queued.
        if (Time.unscaledTime - _lastTick < 0.028f) return;
        _lastTick = Time.unscaledTime;
        Play(TypeClip(), UnityEngine.Random.Range(0.94f, 1.08f), TypeVolume() * 0.8f);
    }

    private static float TypeVolume()
    {
        // With game typing clips, volume is twice their Volume, clamped to 0.3..1: 0.25 gives 0.5,
        // 0.1 gives 0.3.
        return _truckTyping == null ? 1f : Mathf.Clamp(_truckTypingVolume * 2f, 0.3f, 1f);
    }

    public static void Hover() { Play(Get("tick", () => Tone(0.025f, 2400f, 0.25f, 120f)), 1f, 0.35f); }

    public static void Click()
    {
        Play(Get("click", () => Mix(Noise(0.006f, 0.6f, 900f), Tone(0.03f, 1500f, 0.3f, 90f))), 1f, 0.7f);
    }

    public static void Deny() { Play(Get("deny", () => Tone(0.16f, 160f, 0.45f, 12f, square: true)), 1f, 0.7f); }

    public static void KeyDown()
    { Play(Get("keydown", () => Mix(Thump(0.12f, 95f, 0.9f), Noise(0.012f, 0.7f, 400f))), 1f, 0.9f); }

    public static void KeyUp() { Play(Get("keyup", () => Mix(Thump(0.06f, 160f, 0.4f), Noise(0.008f, 0.5f, 700f))), 1f, 0.6f); }

    public static void Relay()
    {
        Play(Get("relay", () => Mix(Noise(0.005f, 0.9f, 1500f), Tone(0.05f, 2100f, 0.25f, 70f))), 1f, 0.8f);
    }

    public static void KnobTick()
    {
        Play(Get("knob", () => Mix(Noise(0.004f, 0.8f, 1200f), Tone(0.018f, 3200f, 0.2f, 160f))), 1f, 0.8f);
    }

    public static void Stamp()
    {
        Play(Get("stamp", () => Mix(Thump(0.22f, 58f, 1f), Noise(0.04f, 0.6f, 60f))), 1f, 1f);
    }

    public static void Beep(bool last)
    {
        // The key changes with last, so each variant is built once with its own pitch: 1320 Hz for
        // the last beep, 880 Hz otherwise.
        Play(Get(last ? "beep2" : "beep", () => Tone(0.13f, last ? 1320f : 880f, 0.35f, 8f, square: true)),
            1f, 0.6f);
    }

    public static void ChannelSwitch()
    {
        // The 441 zero samples delay the long noise tail by 10 ms at 44100 Hz.
        Play(Get("channel", () => Mix(Noise(0.006f, 0.8f, 1200f),
            Concat(new float[441], Noise(0.42f, 0.32f, 5f)), Tone(0.3f, 120f, 0.18f, 9f, square: true))), 1f, 0.75f);
    }

    public static void PaperFlip()
    {
        Play(Get("flip", () => Mix(Noise(0.09f, 0.28f, 25f), Noise(0.03f, 0.18f, 90f))), 1f, 0.8f);
    }

    public static void Ping()
    {
        Play(Get("ping", () => Concat(Tone(0.08f, 660f, 0.4f, 25f), Tone(0.14f, 990f, 0.4f, 18f))), 1f, 0.7f);
    }

    public static void CrtOn() { Play(Get("crton", CrtOnClip), 1f, 0.8f); }

    public static void CrtOff() { Play(Get("crtoff", () => Sweep(0.28f, 900f, 50f, 0.5f)), 1f, 0.7f); }

    public static void Printer(int lines)
    {
        Play(Get("printer" + lines, () => PrinterClip(lines)), 1f, 0.75f);
    }

    private static void Play(AudioClip clip, float pitch, float volume)
    {
        if (_src == null || clip == null) return;
        // The mixer group is assigned on first play and asked for again on each call while it is
        // still null.
        if (_src.outputAudioMixerGroup == null)
            _src.outputAudioMixerGroup = GameBridge.SfxMixerGroup();
        // Adds a random ±3% on top of the requested pitch; the final one-shot volume is
        // Plugin.SoundVolume clamped to 0..1 times the per-effect volume.
        _src.pitch = pitch * UnityEngine.Random.Range(0.97f, 1.03f);
        _src.PlayOneShot(clip, Mathf.Clamp01(Plugin.SoundVolume) * volume);
    }

    private static AudioClip Get(string name, Func<float[]> make)
    {
        if (_clips.TryGetValue(name, out var clip)) return clip;
        var data = make();
        // One channel, not streamed, with the length given in samples.
        clip = AudioClip.Create("SkinTrade_" + name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return _clips[name] = clip;
    }

    private static AudioClip TypeClip()
    {
        // The configured name is looked up once, and a miss is not retried; a blank name leaves
        // _searched false, so it is checked again on each call.
        if (!_searched && !string.IsNullOrWhiteSpace(Plugin.SoundClipName))
        {
            _searched = true;
            var wanted = Plugin.SoundClipName.Trim();
            _gameClip = Resources.FindObjectsOfTypeAll<AudioClip>()
                .FirstOrDefault(c => string.Equals(c.name, wanted, StringComparison.OrdinalIgnoreCase));
            Plugin.Log.LogInfo(_gameClip != null
                ? $"Using game sound '{_gameClip.name}'."
                : $"Sound '{wanted}' not found - using built-in blip.");
        }

        if (_gameClip != null) return _gameClip;
        // Reads the typingSound field of any visibility from each TruckScreenText instance, then
        // its Sounds array and Volume. It stops at the first instance whose first clip is
        // non-null, and nulls are filtered out of the kept array.
        if (_truckTyping == null && Time.unscaledTime - _truckSearchAt > 5f)
        {
            _truckSearchAt = Time.unscaledTime;
            try
            {
                var t = GameBridge.FindType("TruckScreenText");
                if (t != null)
                    foreach (var o in Resources.FindObjectsOfTypeAll(t))
                    {
                        var tsObj = t.GetField("typingSound",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Instance)?.GetValue(o);
                        var clips = tsObj?.GetType().GetField("Sounds")?.GetValue(tsObj) as AudioClip[];
                        if (clips != null && clips.Length > 0 && clips[0] != null)
                        {
                            _truckTyping = clips.Where(c => c != null).ToArray();
                            if (tsObj.GetType().GetField("Volume")?.GetValue(tsObj) is float v) _truckTypingVolume = v;
                            Plugin.Log.LogInfo("Typing sound: the game's chat typing (" + _truckTyping[0].name + ").");
                            break;
                        }
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Typing sound lookup failed: " + e.Message); }
        }

        // A random clip is picked on each call, so repeated keystrokes vary.
        return _truckTyping != null
            ? _truckTyping[UnityEngine.Random.Range(0, _truckTyping.Length)]
            : Get("blip", BlipClip);
    }

    /// <summary>
    /// Truncates and keeps at least one sample: 0.025 s gives 1102 samples.
    /// </summary>
    private static float[] Buffer(float seconds) => new float[Math.Max(1, (int)(Rate * seconds))];

    private static float[] Tone(float seconds, float freq, float amp, float decay, bool square = false)
    {
        var s = Buffer(seconds);
        for (var i = 0; i < s.Length; i++)
        {
            var t = i / (float)Rate;
            var w = Mathf.Sin(2 * Mathf.PI * freq * t);
            if (square) w = Mathf.Sign(w) * 0.6f;
            // The i/40 ramp fades in over about 0.9 ms to avoid a click; with decay 12, amplitude
            // falls to 1/e after about 83 ms.
            s[i] = w * amp * Mathf.Exp(-t * decay) * Mathf.Min(1f, i / 40f);
        }

        return s;
    }

    private static float[] Thump(float seconds, float freq, float amp)
    {
        var s = Buffer(seconds);
        var phase = 0f;
        for (var i = 0; i < s.Length; i++)
        {
            var t = i / (float)Rate;
            // Pitch starts at 2.5 times freq and falls toward freq; phase is accumulated because
            // the frequency changes every sample.
            var f = freq * (1f + 1.5f * Mathf.Exp(-t * 60f));
            phase += 2 * Mathf.PI * f / Rate;
            s[i] = Mathf.Sin(phase) * amp * Mathf.Exp(-t * 28f);
        }

        return s;
    }

    private static float[] Noise(float seconds, float amp, float decay)
    {
        var s = Buffer(seconds);
        var lp = 0f;
        for (var i = 0; i < s.Length; i++)
        {
            var t = i / (float)Rate;
            var w = (float)(_rng.NextDouble() * 2 - 1);
            // One-pole low-pass that softens the white noise.
            lp = lp * 0.6f + w * 0.4f;
            s[i] = lp * amp * Mathf.Exp(-t * decay);
        }

        return s;
    }

    private static float[] Sweep(float seconds, float from, float to, float amp)
    {
        var s = Buffer(seconds);
        var phase = 0f;
        for (var i = 0; i < s.Length; i++)
        {
            var p = i / (float)s.Length;
            // Squaring p keeps the pitch near from early on and drops it faster toward to at the
            // end, while env fades linearly to zero.
            var f = Mathf.Lerp(from, to, p * p);
            phase += 2 * Mathf.PI * f / Rate;
            var env = Mathf.Min(1f, i / 200f) * (1f - p);
            s[i] = (Mathf.Sin(phase) * 0.7f + (float)(_rng.NextDouble() * 2 - 1) * 0.15f) * amp * env;
        }

        return s;
    }

    private static float[] Mix(params float[][] parts)
    {
        // The output is as long as the longest part, shorter parts simply end, and sums are
        // hard-clipped to [-1, 1].
        var s = new float[parts.Max(p => p.Length)];
        foreach (var p in parts)
            for (var i = 0; i < p.Length; i++)
                s[i] += p[i];
        for (var i = 0; i < s.Length; i++) s[i] = Mathf.Clamp(s[i], -1f, 1f);
        return s;
    }

    /// <summary>
    /// Joins parts end to end, so the output length is the sum of their lengths.
    /// </summary>
    private static float[] Concat(params float[][] parts) => parts.SelectMany(p => p).ToArray();

    private static float[] BlipClip()
    {
        var s = Buffer(0.055f);
        for (var i = 0; i < s.Length; i++)
        {
            var t = i / (float)Rate;
            var env = Mathf.Min(1f, i / 120f) * Mathf.Exp(-t * 38f);
            // Frequency glides from 980 Hz at the start down toward 720 Hz.
            var f = 720f + 260f * Mathf.Exp(-t * 60f);
            var sq = Mathf.Sign(Mathf.Sin(2 * Mathf.PI * f * t));
            var sine = Mathf.Sin(2 * Mathf.PI * f * 0.5f * t) * 0.35f;
            var v = (sq * 0.5f + sine) * env;
            // Rounds to steps of 1/8, giving a coarse, stepped waveform.
            v = Mathf.Round(v * 8f) / 8f;
            s[i] = v * 0.45f;
        }

        return s;
    }

    private static float[] CrtOnClip()
    {
        var s = Buffer(0.75f);
        var phase = 0f;
        for (var i = 0; i < s.Length; i++)
        {
            var t = i / (float)Rate;
            var p = i / (float)s.Length;
            // Sqrt makes the rise from 55 to 170 Hz fastest at the start.
            var f = Mathf.Lerp(55f, 170f, Mathf.Sqrt(p));
            phase += 2 * Mathf.PI * f / Rate;
            var drive = Mathf.Sin(phase) * 0.35f * Mathf.Min(1f, t * 12f) * (1f - p * 0.7f);
            var hiss = (float)(_rng.NextDouble() * 2 - 1) * 0.22f * Mathf.Exp(-t * 6f);
            // The 70 Hz burst falls to 1/e in about 33 ms.
            var beep = Mathf.Sin(2 * Mathf.PI * 70f * t) * 0.8f * Mathf.Exp(-t * 30f);
            s[i] = Mathf.Clamp(drive + hiss + beep, -1f, 1f);
        }

        return s;
    }

    private static float[] Feed(float seconds)
    {
        var s = Buffer(seconds);
        var lp = 0f;
        for (var i = 0; i < s.Length; i++)
        {
            var t = i / (float)Rate;
            var p = i / (float)s.Length;
            var n = (float)(_rng.NextDouble() * 2 - 1);
            lp = lp * 0.75f + n * 0.25f;
            // A half-sine envelope is zero at both ends, so joined feed segments start and end
            // near silence.
            var env = Mathf.Sin(p * Mathf.PI);
            s[i] = (lp * 0.5f + Mathf.Sin(2 * Mathf.PI * 95f * t) * 0.25f
                    + Mathf.Sign(Mathf.Sin(2 * Mathf.PI * 47f * t)) * 0.06f) * env * 0.6f;
        }

        return s;
    }

    private static float[] PrintLine(float seconds)
    {
        var s = Buffer(seconds);
        for (var i = 0; i < s.Length; i++)
        {
            var t = i / (float)Rate;
            var p = i / (float)s.Length;
            // Gate switches between 0 and 1 at 38 Hz, chopping hammer and grain into bursts.
            var gate = 0.5f + 0.5f * Mathf.Sign(Mathf.Sin(2 * Mathf.PI * 38f * t));
            var hammer = Mathf.Sign(Mathf.Sin(2 * Mathf.PI * 410f * t)) * gate;
            var grain = (float)(_rng.NextDouble() * 2 - 1) * 0.3f * gate;
            // Ramps in over the first twelfth of the segment and out over the last.
            var env = Mathf.Min(1f, p * 12f) * Mathf.Min(1f, (1f - p) * 12f);
            s[i] = (hammer * 0.16f + grain * 0.12f) * env;
        }

        return s;
    }

    private static float[] PrinterClip(int lines)
    {
        // Layout is a lead feed, then for each line a print segment and a feed with a short click,
        // then a tail; zero or negative lines give lead plus tail, 0.55 s.
        var parts = new List<float[]> { Feed(PrinterLead) };
        for (var i = 0; i < lines; i++)
        {
            parts.Add(PrintLine(PrinterPrint));
            parts.Add(Mix(Feed(PrinterFeed), Noise(0.008f, 0.5f, 500f)));
        }

        parts.Add(Feed(PrinterTail));
        return Concat(parts.ToArray());
    }

    public static void LogClipsOnce()
    {
        // Runs only once, and only when LogAudioClips is on; while it is off, _logged stays false
        // and later calls check again.
        if (_logged || !Plugin.LogAudioClips) return;
        _logged = true;
        // Non-empty names, deduplicated and sorted, as candidates for SoundClipName.
        var names = Resources.FindObjectsOfTypeAll<AudioClip>().Select(c => c.name)
            .Where(n => !string.IsNullOrEmpty(n)).Distinct().OrderBy(n => n).ToArray();
        Plugin.Log.LogInfo($"--- {names.Length} loaded audio clips (for SoundClipName) ---\n" + string.Join("\n", names));
    }
}
