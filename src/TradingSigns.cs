/*
 * Shows floating labels over other players in the current Photon room who are trading, and a short
 * "DEAL!" burst with confetti when a trade completes. Every 0.25 s, LateUpdate works out which
 * players have a nonzero TradeManager.TradingWith. It keeps one sign per actor number and places
 * each sign above that player's avatar, turned toward the main camera. Celebration events from
 * TradeManager start a cheer for each participant except the local player, which UpdateCheers
 * animates until CheerTime runs out. This component owns every object it creates, and Clear
 * destroys them all when the player leaves the room or the setting is turned off.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SkinTrade;

/// <summary>
/// Floating name tags for people who are trading: a flickering yellow label over their
/// head and a small spray of confetti when a trade completes.
/// </summary>
internal sealed class TradingSigns : MonoBehaviour
{
    /// <summary>
    /// Keyed by actor number, holding only the actors that were trading at the last scan.
    /// </summary>
    private readonly Dictionary<int, Sign> _signs = new();
    private readonly List<Cheer> _cheers = new();
    /// <summary>
    /// Scratch list for the keys to drop, so the dictionary is not changed while it is being
    /// enumerated.
    /// </summary>
    private readonly List<int> _remove = new();
    private readonly System.Random _rng = new();
    /// <summary>
    /// Starts at 0, so the first LateUpdate in a room scans at once.
    /// </summary>
    private float _nextScan;
    /// <summary>
    /// Lifetime of a cheer in seconds, which also sets the timing of its fades and of the rise of
    /// "DEAL!".
    /// </summary>
    private const float CheerTime = 4.2f;
    private static readonly Color[] ConfettiColors =
    {
        new Color(1f, 0.8f, 0.15f), new Color(0.35f, 0.95f, 0.35f), new Color(0.3f, 0.65f, 1f),
        new Color(1f, 0.4f, 0.85f), new Color(1f, 0.35f, 0.25f), new Color(0.96f, 0.94f, 0.86f),
    };

    private sealed class Sign
    {
        public GameObject Root;
        public TextMeshPro Text;
    }

    private sealed class Bit
    {
        public Transform T;
        public TextMeshPro Text;
        public Vector3 Pos, Vel;
        public float Spin, Angle, Flutter, Phase;
        public Color Color;
    }

    private sealed class Cheer
    {
        public int Actor;
        public float At;
        public GameObject Root;
        public TextMeshPro Text;
        public readonly List<Bit> Bits = new();
    }

    private void Start()
    {
        // The handler is attached only if the manager exists when Start runs.
        if (TradeManager.Instance != null) TradeManager.Instance.Celebration += OnCelebration;
    }

    private void OnCelebration(int a, int b)
    {
        if (!Plugin.ShowTradingSigns) return;
        // If there is no local player this is -1, so neither participant is skipped.
        int me = Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
        foreach (var actor in new[] { a, b })
        {
            if (actor == me) continue;
            // A second celebration for the same actor replaces the running one: its objects are
            // destroyed first, so each actor has at most one cheer.
            _cheers.RemoveAll(c =>
            {
                if (c.Actor != actor) return false;
                if (c.Root != null) Destroy(c.Root);
                return true;
            });
            _cheers.Add(CreateCheer(actor));
        }
    }

    /// <summary>
    /// The missing dots are *in the string*, invisible, so the text always has the same length
    /// and the centred label doesn't shift as the dots cycle.
    /// </summary>
    private static string TradingText()
    {
        // Cycles through 0 to 3 visible dots every 1.8 s; at t = 1.0 s, 1.0 / 0.45 = 2.22, which
        // gives 2 visible dots and 1 hidden one.
        var dots = (int)(Time.unscaledTime / 0.45f) % 4;
        return "TRADING " + new string('.', dots) + "<alpha=#00>" + new string('.', 3 - dots);
    }

    private void LateUpdate()
    {
        if (!Photon.Pun.PhotonNetwork.InRoom || !Plugin.ShowTradingSigns)
        {
            Clear();
            return;
        }

        if (Time.unscaledTime >= _nextScan)
        {
            // Limited to four scans a second, measured in unscaled time so that the time scale
            // does not slow it.
            _nextScan = Time.unscaledTime + 0.25f;
            var wanted = new HashSet<int>();
            foreach (var p in Photon.Pun.PhotonNetwork.PlayerListOthers)
                if (TradeManager.TradingWith(p) != 0) wanted.Add(p.ActorNumber);

            _remove.Clear();
            foreach (var key in _signs.Keys)
                if (!wanted.Contains(key)) _remove.Add(key);
            // Each sign's root is destroyed before its entry is dropped, so no orphaned label is
            // left in the scene.
            foreach (var key in _remove) { if (_signs[key].Root != null) Destroy(_signs[key].Root); _signs.Remove(key); }

            foreach (var actor in wanted)
                if (!_signs.ContainsKey(actor)) _signs[actor] = Create();
        }

        var cam = Camera.main;
        // Without a main camera, no sign or cheer is positioned or animated this frame.
        if (cam == null) return;

        // A vertical offset of ±0.05 units shared by every sign, so all signs bob together.
        var bob = Mathf.Sin(Time.unscaledTime * 2.2f) * 0.05f;
        var text = TradingText();
        UpdateCheers(cam);

        foreach (var kvp in _signs)
        {
            var avatar = GameBridge.AvatarOf(kvp.Key);
            var s = kvp.Value;
            // A Unity-destroyed root compares equal to null and is skipped.
            if (s.Root == null) continue;

            // The sign is hidden while the avatar can't be found, and kept for when the avatar
            // returns.
            s.Root.SetActive(avatar != null);
            if (avatar == null) continue;

            s.Root.transform.position = avatar.position + Vector3.up * (Plugin.SignHeight + bob);
            // Faces the sign away from the camera, along the line of sight, which leaves the text
            // readable from the viewer's side.
            s.Root.transform.rotation = Quaternion.LookRotation(s.Root.transform.position - cam.transform.position);
            // Alpha flickers between about 0.8 and 1.0; the actor number is used as the noise row,
            // so each sign flickers differently.
            s.Text.alpha = 0.8f + 0.2f * Mathf.PerlinNoise(Time.unscaledTime * 6f, kvp.Key);
            // The text is assigned only when it changes, which avoids rebuilding the text mesh
            // every frame.
            if (s.Text.text != text) s.Text.text = text;
        }
    }

    private Sign Create()
    {
        var root = new GameObject("SkinTradeSign");
        // Kept across scene loads, so only this class's Clear and scan remove it.
        DontDestroyOnLoad(root);

        var text = root.AddComponent<TextMeshPro>();
        var font = GameBridge.GameFont();
        if (font != null) text.font = font;
        // Rich text is needed for the alpha tag that hides the unused dots.
        text.text = TradingText();
        text.richText = true;
        text.fontSize = 2.4f;
        text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.Center;
        text.color = new Color(1f, 0.78f, 0.15f);
        text.characterSpacing = 6f;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        // If setting the outline throws, the label keeps its plain look.
        try
        {
            text.outlineWidth = 0.25f;
            text.outlineColor = new Color32(28, 12, 0, 255);
        }
        catch
        {
            // The outline is optional.
        }

        return new Sign { Root = root, Text = text };
    }

    /// <summary>
    /// Confetti over the trader: a "DEAL!" that springs in, and pieces of text thrown up and
    /// falling under gravity, spinning and fluttering as they fade out.
    /// </summary>
    private Cheer CreateCheer(int actor)
    {
        var root = new GameObject("SkinTradeCheer");
        DontDestroyOnLoad(root);

        var cheer = new Cheer { Actor = actor, At = Time.unscaledTime, Root = root };

        cheer.Text = MakeText(root.transform, "DEAL!", 3.6f, UiKit.Yellow);
        cheer.Text.characterSpacing = 4f;

        // Makes 26 pieces, each a "-" (one chance in three) or an "I" in a random palette colour.
        for (int i = 0; i < 26; i++)
        {
            var bit = new Bit();
            var color = ConfettiColors[_rng.Next(ConfettiColors.Length)];
            var tmp = MakeText(root.transform, _rng.Next(3) == 0 ? "-" : "I", 1.1f + (float)_rng.NextDouble() * 0.6f, color);
            try { tmp.outlineWidth = 0f; } catch { /* nice to have */ }

            float ang = (float)(_rng.NextDouble() * Mathf.PI * 2);
            float speed = 1.4f + (float)_rng.NextDouble() * 1.6f;
            bit.T = tmp.transform;
            bit.Text = tmp;
            bit.Color = color;
            bit.Pos = new Vector3(0f, 0.1f, 0f);
            // Every piece starts moving upward at 1.6 units/s or faster; with ang = π/2 and speed
            // 2, the velocity is (0, 3.6, z), where z lies within ±0.3.
            bit.Vel = new Vector3(Mathf.Cos(ang) * speed * 0.8f, 1.6f + Mathf.Abs(Mathf.Sin(ang)) * speed, ((float)_rng.NextDouble() - 0.5f) * 0.6f);
            // Spin is between -450 and 450 degrees per second, and flutter between 8 and 18
            // radians per second.
            bit.Spin = ((float)_rng.NextDouble() - 0.5f) * 900f;
            bit.Angle = (float)_rng.NextDouble() * 360f;
            bit.Flutter = 8f + (float)_rng.NextDouble() * 10f;
            bit.Phase = (float)_rng.NextDouble() * 6f;
            cheer.Bits.Add(bit);
        }

        return cheer;
    }

    private static TextMeshPro MakeText(Transform parent, string text, float size, Color color)
    {
        var go = new GameObject("Text");
        // Passing false keeps the child at the parent's origin instead of keeping its world
        // position.
        go.transform.SetParent(parent, false);
        var tmp = go.AddComponent<TextMeshPro>();
        var font = GameBridge.GameFont();
        if (font != null) tmp.font = font;
        tmp.text = text;
        tmp.fontSize = size;
        tmp.fontStyle = FontStyles.Bold;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.color = color;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        // Nice to have
        try { tmp.outlineWidth = 0.25f; tmp.outlineColor = new Color32(28, 12, 0, 255); } catch { }
        return tmp;
    }

    private void UpdateCheers(Camera cam)
    {
        float now = Time.unscaledTime;
        // Capped at 0.05 s, so one long frame can't throw the confetti far.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

        // Iterates backwards so that RemoveAt does not shift the entries still to be visited.
        for (int i = _cheers.Count - 1; i >= 0; i--)
        {
            var cheer = _cheers[i];
            float age = now - cheer.At;
            var avatar = GameBridge.AvatarOf(cheer.Actor);

            // Cheers also end at once if the setting is turned off while they are playing.
            if (age > CheerTime || cheer.Root == null || !Plugin.ShowTradingSigns)
            {
                if (cheer.Root != null) Destroy(cheer.Root);
                _cheers.RemoveAt(i);
                continue;
            }

            cheer.Root.SetActive(avatar != null);
            if (avatar == null) continue;

            cheer.Root.transform.position = avatar.position + Vector3.up * Plugin.SignHeight;
            cheer.Root.transform.rotation = Quaternion.LookRotation(cheer.Root.transform.position - cam.transform.position);

            // "DEAL!" pops in with a spring and then just fades
            float fade = Mathf.Clamp01((CheerTime - age) / 0.6f);
            cheer.Text.transform.localScale = Vector3.one * UiKit.Spring(age, 0.35f, 28f, 11f);
            // "DEAL!" rises a total of 0.15 units, in a straight line over the whole lifetime.
            cheer.Text.transform.localPosition = new Vector3(0f, 0.15f * Mathf.Clamp01(age / CheerTime), 0f);
            cheer.Text.alpha = fade;

            // Confetti fades over the last 1.2 s; at age 3.6 the alpha is 0.6 / 1.2 = 0.5.
            float fadeOut = Mathf.Clamp01((CheerTime - age) / 1.2f);
            foreach (var bit in cheer.Bits)
            {
                // Gravity pulls at 3.2 units/s² and exponential drag slows the pieces; at dt =
                // 0.016 the velocity is multiplied by about 0.97.
                bit.Vel += new Vector3(0f, -3.2f, 0f) * dt;
                bit.Vel *= Mathf.Exp(-dt * 1.8f);
                bit.Pos += bit.Vel * dt;
                bit.Angle += bit.Spin * dt;
                bit.T.localPosition = bit.Pos;
                bit.T.localRotation = Quaternion.Euler(0f, 0f, bit.Angle);
                // The x scale swings between -1 and 1, which flips the glyph as if it were
                // tumbling.
                bit.T.localScale = new Vector3(Mathf.Cos(now * bit.Flutter + bit.Phase), 1f, 1f);
                // Each piece keeps its own colour, and all pieces share the same fading alpha.
                bit.Text.color = new Color(bit.Color.r, bit.Color.g, bit.Color.b, fadeOut);
            }
        }
    }

    private void Clear()
    {
        // Cheers are cleared first because they do not depend on the early return below.
        foreach (var cheer in _cheers) if (cheer.Root != null) Destroy(cheer.Root);
        _cheers.Clear();

        if (_signs.Count == 0) return;
        foreach (var s in _signs.Values) if (s.Root != null) Destroy(s.Root);
        _signs.Clear();
    }
}
