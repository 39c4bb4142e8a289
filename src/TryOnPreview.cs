using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SkinTrade;

/// <summary>
/// Dresses a clone of the menu robot in the merged set and photographs it, offscreen, so the
/// Inventory and the trade window show what skins will actually look like.
/// </summary>
internal sealed class TryOnPreview
{
    /// <summary>
    /// Only the clone and its own camera and lights live on this layer; the culling masks and
    /// SetLayer all rely on it.
    /// </summary>
    private const int Layer = 29;
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Holder position; Frame subtracts it to turn world bounds into holder-local offsets.
    /// </summary>
    private static readonly Vector3 Origin = new Vector3(3000f, -7000f, 0f);

    private GameObject _holder, _avatar;
    private Component _cosmetics;
    private Camera _cam;
    private RenderTexture _rt;
    private string _applied;
    /// <summary>
    /// -1 means "no framing pending" and "never framed"; a zero _createdAt keeps RevealAlpha at 0.
    /// </summary>
    private float _frameDue = -1f, _createdAt, _frameHalf = -1f, _spin, _nextForce;
    /// <summary>How long the robot stays hidden while its cosmetics finish settling.</summary>
    private const float RevealDelay = 1.2f;
    private bool _failed;

    /// <summary>0 until it's ready to be shown. The cosmetics aren't there on the first frame.</summary>
    public float RevealAlpha => _createdAt > 0f ? Mathf.Clamp01((Time.unscaledTime - _createdAt - RevealDelay) / 0.25f) : 0f;

    public Texture Texture => _rt;
    public bool Failed => _failed;

    /// <summary>
    /// Builds once. After any failure it returns false for the rest of the session without
    /// retrying.
    /// </summary>
    public bool Ensure()
    {
        if (_avatar != null) return true;
        if (_failed) return false;
        try
        {
            var type = GameBridge.FindType("PlayerAvatarMenu");
            if (type == null) { Fail("PlayerAvatarMenu not found"); return false; }

            // The one that's standing in the plinth, in this room.
            Component source = null;
            // This also returns inactive and asset objects, so the loop takes the first one in a
            // loaded scene, else the last acceptable candidate.
            foreach (var o in Resources.FindObjectsOfTypeAll(type))
            {
                if (o is not Component c || c == null) continue;
                // Skip the icon maker's avatar and the expression wheel's avatar.
                if (type.GetField("iconMakerAvatar", All)?.GetValue(c) is true) continue;
                if (type.GetField("expressionAvatar", All)?.GetValue(c) is bool es && es) continue;
                source = c;
                if (c.gameObject.scene.IsValid()) break;
            }
            if (source == null) { Fail("no menu robot loaded"); return false; }

            _holder = new GameObject("SkinTradeTryOn");
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            // Inactive while being set up, so the clone's components don't wake until the fields
            // below are set and the layer is applied.
            _holder.SetActive(false);
            _holder.transform.position = Origin;

            _avatar = UnityEngine.Object.Instantiate(source.gameObject, _holder.transform);
            _avatar.transform.localPosition = Vector3.zero;
            _avatar.transform.localRotation = Quaternion.identity;
            _avatar.transform.localScale = Vector3.one;

            var pa = _avatar.GetComponent(type);
            type.GetField("worldAvatar", All)?.SetValue(pa, true);
            type.GetField("cameraAndStuff", All)?.SetValue(pa, null);

            // No cameras or listeners of its own, or they'd fight the game's in the same scene.
            foreach (var camera in _avatar.GetComponentsInChildren<Camera>(true)) camera.enabled = false;
            foreach (var listener in _avatar.GetComponentsInChildren<AudioListener>(true)) listener.enabled = false;
            foreach (var light in _avatar.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (var audio in _avatar.GetComponentsInChildren<AudioSource>(true)) audio.enabled = false;
            // Frozen and weightless so the clone stays at the holder's origin while it is spun.
            foreach (var body in _avatar.GetComponentsInChildren<Rigidbody>(true))
            {
                body.useGravity = false;
                body.constraints = RigidbodyConstraints.FreezeAll;
            }

            _cosmetics = FindComponent(_avatar, "PlayerCosmetics");
            if (_cosmetics != null)
            {
                _cosmetics.GetType().GetField("previewCosmetics", All)?.SetValue(_cosmetics, false);
            }

            var camObj = new GameObject("Camera");
            camObj.transform.SetParent(_holder.transform, false);
            _cam = camObj.AddComponent<Camera>();
            _cam.enabled = true;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // Zero alpha plus the ARGB32 texture keep the background transparent where the preview
            // is drawn.
            _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _cam.cullingMask = 1 << Layer;
            _cam.fieldOfView = 26f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 50f;
            _cam.depth = -95f;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;

            // The 640/512 ratio in Frame assumes this size; keep them in step.
            _rt = new RenderTexture(512, 640, 24, RenderTextureFormat.ARGB32) { name = "SkinTradeTryOn", antiAliasing = 2 };
            _rt.Create();
            _cam.targetTexture = _rt;

            // Starting view until the first Frame; the 180° turn makes the camera look back at the
            // holder's origin.
            camObj.transform.localPosition = new Vector3(0f, 1f, 4f);
            camObj.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            AddLight("Key", new Vector3(35f, 150f, 0f), 1.15f, new Color(1f, 0.95f, 0.85f));
            AddLight("Fill", new Vector3(15f, 230f, 0f), 0.45f, new Color(0.75f, 0.8f, 1f));
            AddLight("Rim", new Vector3(20f, 20f, 0f), 0.8f, new Color(1f, 0.8f, 0.5f));

            // Applied before activation; Tick repeats it for children spawned later.
            SetLayer(_avatar.transform);
            _holder.SetActive(true);
            _createdAt = Time.unscaledTime;

            _applied = null;
            Plugin.Log.LogInfo($"Try-on preview ready (source: {source.name})");
            return true;
        }
        catch (Exception e)
        {
            // GetBaseException unwraps the TargetInvocationException that reflection calls throw.
            Fail(e.GetBaseException().Message);
            return false;
        }
    }

    private void AddLight(string name, Vector3 euler, float intensity, Color color)
    {
        var obj = new GameObject(name);
        obj.transform.SetParent(_holder.transform, false);
        obj.transform.localRotation = Quaternion.Euler(euler);
        var light = obj.AddComponent<Light>();
        light.type = LightType.Directional;
        light.intensity = intensity;
        light.color = color;
        light.cullingMask = 1 << Layer;
        light.shadows = LightShadows.None;
    }

    /// <summary>
    /// Logs once and tears down whatever was built.
    /// </summary>
    private void Fail(string why)
    {
        _failed = true; // stays off for the session
        Plugin.Log.LogWarning("Try-on preview not available: " + why);
        Destroy();
    }

    /// <summary>
    /// Dresses it. <paramref name="received"/> is what someone is trading *to* you: the skins you'd
    /// end up with, on your colours.
    /// </summary>
    public void Apply(List<int> cosmetics, IEnumerable<int> received = null)
    {
        if (_cosmetics == null) return;
        // The cosmetic objects have to be instantiated (their Awake has to run) before
        // SetupCosmetics has anything to find. That's a few frames in, even for a *running*
        // object: a clone that skips it just comes out blank.
        if (Time.unscaledTime - _createdAt < 0.25f) return;

        var colors = received != null
            ? GameBridge.TryOnColors(cosmetics, received)
            : GameBridge.EquippedColors();
        // Change key: cosmetics [3,7] with colours [1,2] give "3,7|1,2"; null colours give "3,7|".
        var key = string.Join(",", cosmetics) + "|" + (colors == null ? "" : string.Join(",", colors));

        // Right after creation the dressing doesn't always stick, so for the first moments it's
        // repeated every so often even when nothing changed.
        var settling = Time.unscaledTime - _createdAt < 1.1f && Time.unscaledTime >= _nextForce;
        if (key == _applied && !settling) return;
        // Created at t=10 with an unchanged key, it dresses at about 10.25, 10.6 and 10.95, then
        // stops once past 11.1.
        var changed = key != _applied;
        _applied = key;
        _nextForce = Time.unscaledTime + 0.35f;

        try
        {
            var type = _cosmetics.GetType();
            // Passes a copy so the callee never holds the caller's list.
            type.GetMethods(All).FirstOrDefault(m => m.Name == "SetupCosmetics" && m.GetParameters().Length == 3)
                ?.Invoke(_cosmetics, new object[] { false, true, new List<int>(cosmetics) });
            var setupColors = type.GetMethods(All).FirstOrDefault(m => m.Name == "SetupColors" && m.GetParameters().Length == 2);
            if (colors != null) setupColors?.Invoke(_cosmetics, new object[] { false, colors });

            // Give the cosmetics a moment to finish their build animation, then frame the avatar.
            // Framing is the expensive bit, so only do it when something actually changed.
            if (changed || _frameHalf < 0f) _frameDue = Mathf.Max(Time.unscaledTime + 0.15f, _createdAt + RevealDelay - 0.05f);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Try-on dressing failed: " + e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Spins the robot and renders it. <paramref name="turn"/> is degrees to turn this frame (drag);
    /// <paramref name="hold"/> stops the automatic spin.
    /// </summary>
    public void Tick(float dt, bool hold = false, float turn = 0f)
    {
        if (_avatar == null) return;
        // Auto-spin is 38°/s; drag still turns it while held. The modulo keeps _spin within ±360.
        _spin = (_spin + (hold ? 0f : dt * 38f) + turn) % 360f;
        _avatar.transform.localRotation = Quaternion.Euler(0f, _spin, 0f);
        // The cosmetics are spawned as children of the avatar at runtime
        SetLayer(_avatar.transform);

        // One-shot: cleared before framing, so each Apply schedules at most one Frame.
        if (_frameDue >= 0f && Time.unscaledTime >= _frameDue)
        {
            _frameDue = -1f;
            Frame();
        }
    }

    /// <summary>
    /// Fits the camera to the bounds of what's visible on the avatar.
    /// </summary>
    private void Frame()
    {
        // Only active, enabled, non-particle renderers count toward the bounds.
        var renderers = _avatar.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled && !r.GetType().Name.Contains("Particle")).ToArray();
        if (renderers.Length == 0) return;

        // Seeded from a real renderer; a default Bounds would pull in the world origin, far from
        // Origin.
        var b = renderers[0].bounds;
        foreach (var renderer in renderers) b.Encapsulate(renderer.bounds);
        if (b.size.y < 0.2f || b.size.y > 10f) return; // nothing sensible to frame yet

        var centre = b.center - Origin;
        // Horizontal radius, because the robot spins: any yaw stays inside this circle.
        var radius = new Vector2(b.extents.x, b.extents.z).magnitude;
        // The view is 0.8 times as wide as tall, so width needs radius×1.25. Example: extents.y
        // 0.9, radius 0.8 → max(0.9, 1.0)×1.12 = 1.12.
        var half = Mathf.Max(b.extents.y, radius * 640f / 512f) * 1.12f;

        // Changes under 12% are ignored so the camera doesn't creep while cosmetics animate.
        // Example: 1.0 → 1.1 is kept.
        if (_frameHalf > 0f && Mathf.Abs(half - _frameHalf) / _frameHalf < 0.12f) return;
        _frameHalf = half;

        // FOV 26 gives half/tan(13°) ≈ half×4.33, so 1.12 → about 4.85. Adding radius measures
        // from the front of the spin circle.
        var dist = half / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        _cam.transform.localPosition = new Vector3(0f, centre.y, 0f) + new Vector3(0f, 0f, dist + radius);
        _cam.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
    }

    private static Component FindComponent(GameObject root, string typeName)
    {
        var t = GameBridge.FindType(typeName);
        return t == null ? null : root.GetComponentInChildren(t, true);
    }

    private static void SetLayer(Transform t)
    {
        t.gameObject.layer = Layer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i));
    }

    public void Destroy()
    {
        if (_holder != null) UnityEngine.Object.Destroy(_holder);
        // The texture isn't under the holder, so it must be released and destroyed on its own.
        if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
        _holder = _avatar = null;
        _cosmetics = null;
        _cam = null;
        _rt = null;
        _applied = null;
        _frameHalf = -1f;
        // _failed (and with it the once-per-session "failed" log) is deliberately left alone
    }
}
