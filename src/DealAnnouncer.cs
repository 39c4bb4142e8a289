/*
 * Runs one big call-out at a time, typed in step by step, with a hint line under it, an invite
 * line shown between call-outs and a pulsing prompt. ShowAsk, PlayConfirm and PlayResult each
 * build a timeline of Steps and pass it to Play, which resets the state and starts the clock.
 * Update then picks the latest step that has come due, plays a sound whenever the text changes,
 * and calls Draw to animate it. EnsureCanvas builds the canvas and every text object the first
 * time one is needed. SetInvite and SetPrompt ease their alpha by one frame's unscaledDeltaTime
 * per call, and all timing uses unscaled time.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SkinTrade
{
    // The big call-outs — "WANNA TRADE?", "DEAL!", "LET'S GO" — that briefly take the screen. One at a time; a new one replaces the last.
    internal sealed class DealAnnouncer : MonoBehaviour
    {
        /// <summary>
        /// At At seconds after the call-out starts, Text becomes the shown text, replacing any
        /// earlier step's text.
        /// </summary>
        struct Step { public float At; public string Text; }

        Step[] _steps;
        /// <summary>
        /// _start is -1 while idle; a negative _length means the call-out never ends by itself,
        /// which is how ShowAsk keeps its question up.
        /// </summary>
        float _start = -1f, _length;
        Color _main, _flash;
        Action _onDone;
        string _shown;
        float _shownAt;
        Canvas _canvas;
        TextMeshProUGUI _text, _hintText;
        string _hint;
        Color _hintColor = UiKit.Yellow;
        float _hintAt;
        int _hintTyped;
        Image _glow;
        // The line that stays up between call-outs.
        string _invite;
        float _inviteAlpha, _inviteAt;
        int _inviteTyped;
        TextMeshProUGUI _inviteText;

        const float TextY = 330f;

        // Two lines at once: the call-out up here, the hint below it.
        public void ShowAsk(string hint)
        {
            var steps = new System.Collections.Generic.List<Step>();
            float t = 0f;
            string word = "WANNA TRADE?";
            // Builds a typewriter timeline with one step per growing prefix, 0.075 s apart.
            // Prefixes ending in a space are skipped, so there are 11 steps and t ends at 0.825.
            for (int i = 1; i <= word.Length; i++) if (word[i - 1] != ' ') { steps.Add(new Step { At = t, Text = word.Substring(0, i) }); t += 0.075f; }
            Play(steps.ToArray(), -1f, UiKit.Yellow, Color.white, null);
            // Set after Play because Play clears _hint; the hint starts typing 0.15 s after the
            // last letter, at about 0.975 s.
            _hint = hint; _hintColor = UiKit.Yellow; _hintAt = Time.unscaledTime + t + 0.15f; _hintTyped = 0;
        }

        public void PlayConfirm(Action onDone)
        {
            string word = "LET'S GO";
            var steps = new System.Collections.Generic.List<Step>();
            // Three dots appear at 0, 0.34 and 0.68 s. The seven letters of LET'S GO then type
            // from 1.35 s to 1.8 s, and onDone runs at 2.75 s.
            for (int i = 1; i <= 3; i++) steps.Add(new Step { At = 0.34f * (i - 1), Text = new string('.', i) });
            float t = 1.35f;
            for (int i = 1; i <= word.Length; i++) if (word[i - 1] != ' ') { steps.Add(new Step { At = t, Text = word.Substring(0, i) }); t += 0.075f; }
            Play(steps.ToArray(), 2.75f, UiKit.Yellow, Color.white, onDone);
        }

        public void PlayResult(bool success, string text, string subtitle = null)
        {
            // A subtitle stretches the call-out from 1.8 s to 2.8 s, leaving time to type it.
            Play(new[] { new Step { At = 0f, Text = text } }, string.IsNullOrEmpty(subtitle) ? 1.8f : 2.8f, success ? UiKit.Green : UiKit.Red, Color.white, null);
            // The subtitle goes on the hint line under the call-out.
            if (!string.IsNullOrEmpty(subtitle))
            {
                // The subtitle is red whether or not the result succeeded.
                _hint = subtitle; _hintColor = UiKit.Red; _hintAt = Time.unscaledTime + 0.3f; _hintTyped = 0;
            }
            if (success) Sfx.Type(1.5f);
            else Sfx.Deny();
        }

        /// <summary>
        /// Hides the objects without destroying them and does not invoke the pending onDone.
        /// </summary>
        public void Stop()
        {
            _start = -1f; _shown = null; _hint = null;
            if (_text != null) _text.gameObject.SetActive(false);
            if (_glow != null) _glow.gameObject.SetActive(false);
            if (_hintText != null) _hintText.gameObject.SetActive(false);
        }

        void Play(Step[] steps, float length, Color main, Color flash, Action onDone)
        {
            _steps = steps; _length = length; _main = main; _flash = flash; _onDone = onDone;
            _shown = null; _hint = null; _start = Time.unscaledTime; // no hint: one call-out on screen at a time
        }

        // The line that stays up between call-outs; it fades out while a call-out plays.
        public void SetInvite(string invite)
        {
            if (!string.IsNullOrEmpty(invite) && invite != _invite)
            {
                // Typing restarts only if the line was fully hidden or never set; swapping the
                // text while it is visible keeps the reveal going from where it was.
                if (_inviteAlpha <= 0f || _invite == null) { _inviteAt = Time.unscaledTime; _inviteTyped = 0; }
                _invite = invite;
            }
            // The invite fades out while a call-out is running (_start >= 0).
            float target = string.IsNullOrEmpty(invite) || _start >= 0f ? 0f : 1f;
            // Fades in at 10 per second (0.1 s) and out at 4 per second (0.25 s).
            _inviteAlpha = Mathf.MoveTowards(_inviteAlpha, target, Time.unscaledDeltaTime * (target > 0f ? 10f : 4f));
            // Once faded out, a cleared invite is forgotten so the next one types from the start;
            // before the canvas exists this returns early so a hidden line never builds it.
            if (_inviteAlpha <= 0f) { _invite = target > 0f ? _invite : null; if (_inviteText == null) return; }

            EnsureCanvas();
            _inviteText.gameObject.SetActive(_inviteAlpha > 0f && _invite != null);
            if (_inviteAlpha <= 0f || _invite == null) return;
            _inviteText.text = _invite;
            // Reveals 55 characters per second; 0.2 s after _inviteAt that is 11 characters.
            int n = Mathf.Clamp(Mathf.FloorToInt((Time.unscaledTime - _inviteAt) * 55f), 0, _invite.Length);
            // At most one tick per call, and only when the newest revealed character is not
            // whitespace.
            if (n > _inviteTyped) { if (!char.IsWhiteSpace(_invite[n - 1])) Sfx.TypeTick(); _inviteTyped = n; }
            _inviteText.maxVisibleCharacters = n;
            _inviteText.alpha = _inviteAlpha;
        }

        public void SetPrompt(string prompt)
        {
            if (!string.IsNullOrEmpty(prompt)) _prompt = prompt;
            float target = string.IsNullOrEmpty(prompt) || _start >= 0f ? 0f : 1f;
            _promptAlpha = Mathf.MoveTowards(_promptAlpha, target, Time.unscaledDeltaTime * (target > 0f ? 8f : 5f));
            if (_promptAlpha <= 0f && _promptText == null) return;
            EnsureCanvas();
            _promptText.gameObject.SetActive(_promptAlpha > 0f);
            if (_promptAlpha <= 0f) return;
            _promptText.text = _prompt;
            // Pulses between 70% and 100% of the faded alpha.
            _promptText.alpha = _promptAlpha * (0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 5f));
        }

        string _prompt;
        float _promptAlpha;
        TextMeshProUGUI _promptText;
        void EnsureCanvas()
        {
            if (_canvas != null) return;
            _canvas = UiKit.CreateCanvas("SkinTradeAnnouncer", 31000, true);
            // The glow behind the word, tinted with the announcement's colour, and the word itself, large and with tracking.
            _glow = UiKit.Image(UiKit.Rect(_canvas.transform, "Glow", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, TextY), new Vector2(900f, 300f)), Color.clear, CrtKit.SoftGlow());
            _glow.raycastTarget = false;
            var rt = UiKit.Rect(_canvas.transform, "Text", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, TextY), new Vector2(1400f, 220f));
            _text = UiKit.Text(rt, "", 130f, _main, TextAlignmentOptions.Center);
            _text.extraPadding = true;
            _text.characterSpacing = 4f;
            // Any exception from the outline setters is swallowed, and the text stays without an
            // outline.
            try { _text.outlineWidth = 0.2f; _text.outlineColor = new Color32(28, 12, 0, 255); } catch { }

            // The hint line, just under the call-out.
            var hr = UiKit.Rect(_canvas.transform, "Hint", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, TextY - 115f), new Vector2(1400f, 60f));
            _hintText = UiKit.Text(hr, "", 38f, UiKit.Yellow, TextAlignmentOptions.Center);
            _hintText.characterSpacing = 4f;
            UiKit.SoftShadow(_hintText, 0.08f);

            // The invite line that stays up between call-outs.
            var inr = UiKit.Rect(_canvas.transform, "Invite", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 310f), new Vector2(1600f, 200f));
            _inviteText = UiKit.Text(inr, "", 56f, UiKit.Yellow, TextAlignmentOptions.Center);
            _inviteText.characterSpacing = 4f;
            _inviteText.lineSpacing = -10f;
            UiKit.SoftShadow(_inviteText, 0.08f);
            _inviteText.gameObject.SetActive(false);

            // The prompt, lower on the screen and gentler than the call-out.
            var pr = UiKit.Rect(_canvas.transform, "Prompt", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -90f), new Vector2(1200f, 50f));
            _promptText = UiKit.Text(pr, "", 32f, UiKit.Yellow, TextAlignmentOptions.Center);
            _promptText.characterSpacing = 3f;
            UiKit.SoftShadow(_promptText, 0.08f);
            _promptText.gameObject.SetActive(false);
        }

        /// <summary>
        /// With ownText false only the hint line is drawn; the canvas is built only if something
        /// would show.
        /// </summary>
        void Draw(bool ownText)
        {
            if (ownText || !string.IsNullOrEmpty(_hint)) EnsureCanvas();
            if (_canvas == null) return;
            float age = Time.unscaledTime - _shownAt;
            _text.gameObject.SetActive(ownText);
            if (_glow != null) _glow.gameObject.SetActive(ownText);
            if (ownText)
            {
                // The glow is 260 units wider than the text, and never narrower than 260.
                float gw = Mathf.Max(260f, _text.preferredWidth + 260f);
                _glow.rectTransform.sizeDelta = new Vector2(gw, 300f);
                // Glow alpha starts at 0.3 of its 0.38 peak and reaches the peak at about 0.084 s,
                // when age / 0.12 + 0.3 reaches 1.
                _glow.color = new Color(_main.r, _main.g, _main.b, 0.38f * Mathf.Clamp01(age / 0.12f + 0.3f));
                _glow.transform.localScale = Vector3.one * UiKit.Spring(age, 0.35f, 28f, 11f);
                _text.text = _shown;
                // Each new text shows in the flash colour for its first 0.08 s.
                _text.color = age < 0.08f ? _flash : _main;
                _text.transform.localScale = Vector3.one * UiKit.Spring(age, 0.35f, 28f, 11f);
                // A decaying bounce of up to 14 units; e to the minus 10t has fallen to about 5%
                // by 0.3 s.
                float yy = TextY + 14f * Mathf.Exp(-10f * age) * Mathf.Sin(45f * age);
                _text.rectTransform.anchoredPosition = new Vector2(0f, yy);
                // The glow follows the bouncing text so the two stay centred together.
                _glow.rectTransform.anchoredPosition = _text.rectTransform.anchoredPosition;
            }

            bool hasHint = !string.IsNullOrEmpty(_hint);
            _hintText.gameObject.SetActive(hasHint);
            if (hasHint)
            {
                _hintText.text = _hint;
                _hintText.color = _hintColor;
                // The hint types at 45 characters per second from _hintAt; before that n clamps to
                // 0.
                int n = Mathf.Clamp(Mathf.FloorToInt((Time.unscaledTime - _hintAt) * 45f), 0, _hint.Length);
                if (n > _hintTyped) { if (!char.IsWhiteSpace(_hint[n - 1])) Sfx.TypeTick(); _hintTyped = n; }
                _hintText.maxVisibleCharacters = n;
                // Once fully typed, the hint pulses between 0.5 and 1 alpha.
                _hintText.alpha = n < _hint.Length ? 1f : 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 4f);
            }
        }

        void Update()
        {
            if (_start < 0f) return;
            float t = Time.unscaledTime - _start;
            // onDone is read before Stop, and runs after it, so a callback that starts a new
            // call-out is not undone by Stop.
            if (_length >= 0f && t >= _length) { var done = _onDone; Stop(); done?.Invoke(); return; }

            string shown = null;
            // The last passed step in array order wins, which depends on the steps being listed in
            // ascending At order.
            foreach (var step in _steps) if (t >= step.At) shown = step.Text;
            // Nothing is drawn before the first step comes due.
            if (shown == null) return;

            if (shown != _shown)
            {
                _shown = shown;
                _shownAt = Time.unscaledTime;
                // The word sounds as it appears, with a stronger hit on "DEAL!" and "LET'S GO".
                bool deal = shown == "DEAL!" || shown == "LET'S GO";
                // Dots play at 0.8. DEAL! and LET'S GO play at 1.3. Other text grows with length,
                // so "WANNA T" (7 characters) plays at 1.35.
                Sfx.Type(shown.EndsWith(".") ? 0.8f : deal ? 1.3f : 1f + 0.05f * shown.Length);
            }
            Draw(true);
        }
    }
}
