using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace SkinTrade
{
    /// <summary>
    /// Supplies every cosmetic with a picture, trying these sources, best first:
    ///
    ///   1. a sprite the asset itself references;
    ///   2. a baked icon from the game's streaming assets;
    ///   3. the icon the game publishes for the item, loaded through Addressables;
    ///   4. a render of the asset's own model, taken by a camera that is never enabled and
    ///      only rendered by hand, far below the world;
    ///   5. any texture the asset references.
    ///
    /// Icons are made a few at a time from a queue.
    /// </summary>
    internal static class IconFactory
    {
        /// <summary>
        /// Exactly one of Sprite or Texture is set. A null Icon in the cache means the placeholder.
        /// </summary>
        public sealed class Icon { public Sprite Sprite; public Texture Texture; }

        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private const int Layer = 31;          // well clear of the gameplay layers
        private const int Size = 160;

        /// <summary>
        /// Also holds null for ids that got no picture, so those are never tried again.
        /// </summary>
        private static readonly Dictionary<int, Icon> _cache = new Dictionary<int, Icon>();
        private static readonly Queue<int> _queue = new Queue<int>();
        /// <summary>
        /// Mirrors _queue so that an id asked for every frame is queued only once.
        /// </summary>
        private static readonly HashSet<int> _queued = new HashSet<int>();
        private static readonly System.Collections.Generic.Dictionary<int, Model> _models = new System.Collections.Generic.Dictionary<int, Model>();
        /// <summary>
        /// Maps a cosmetic id to its pending Addressables operation handle, which PollLoads reads
        /// by reflection.
        /// </summary>
        private static readonly Dictionary<int, object> _loading = new Dictionary<int, object>();
        private static int _bySprite, _byRender, _byTexture, _none;
        private static bool _renderBroken;

        // ---- per frame ---------------------------------------------------------------

        public static bool TryGet(int id, out Icon icon)
        {
            if (_cache.TryGetValue(id, out icon)) return true;
            // An id whose load is pending waits for PollLoads and is not queued again.
            if (!_loading.ContainsKey(id) && _queued.Add(id)) _queue.Enqueue(id);
            return false;
        }

        /// <summary>
        /// Makes at most budget icons per call, so the work is spread over frames. Finished loads
        /// are collected first, whatever the budget.
        /// </summary>
        public static void Process(int budget)
        {
            PollLoads();
            while (budget-- > 0 && _queue.Count > 0)
            {
                int id = _queue.Dequeue();
                // Removed from _queued now, so a later TryGet can queue the id again if it never
                // reaches the cache.
                _queued.Remove(id);
                Icon made = null;
                bool pending = false;
                try { made = Make(id, out pending); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Icon for cosmetic {id} failed: {ex.GetBaseException().Message}"); }
                // A pending load is finished later by PollLoads. An exception leaves made null,
                // which caches the placeholder.
                if (!pending) Finish(id, made);
            }
        }

        private static void Finish(int id, Icon icon)
        {
            _cache[id] = icon;
            if (icon == null) _none++;
            // The summary is logged only once nothing is queued or loading.
            if (_queue.Count == 0 && _loading.Count == 0 && Plugin.Diagnostics)
                Plugin.Log.LogInfo($"Icons so far: {_bySprite} sprite, {_byBaked} baked, {_byAddressable} loaded, {_byRender} rendered, {_byTexture} texture, {_none} placeholder.");
        }

        private static int _byAddressable, _byBaked;
        private static MethodInfo _hashCompute, _loadImage;
        private static bool _bakedResolved;
        /// <summary>Collects finished icon downloads; anything that did not load is rendered from the model instead.</summary>
        private static void PollLoads()
        {
            if (_loading.Count == 0) return;
            // Iterates a copy because entries are removed, and Finish is called, inside the loop.
            foreach (int id in _loading.Keys.ToList())
            {
                object op = _loading[id];
                Sprite sprite = null;
                try
                {
                    Type t = op.GetType();
                    bool done = (bool)t.GetProperty("IsDone").GetValue(op);
                    // Unfinished loads stay in _loading for the next poll.
                    if (!done) continue;
                    string status = t.GetProperty("Status").GetValue(op)?.ToString();
                    if (status == "Succeeded") sprite = t.GetProperty("Result").GetValue(op) as Sprite;
                }
                catch { sprite = null; }
                _loading.Remove(id);

                if (sprite != null) { _byAddressable++; Finish(id, new Icon { Sprite = sprite }); }
                else
                {
                    Icon rendered = null;
                    // A failing Fallback still finishes the id, with the placeholder.
                    try { rendered = Fallback(id); } catch { }
                    Finish(id, rendered);
                }
            }
        }

        // ---- baked icons, from the game's streaming assets ---------------------------

        /// <summary>
        /// Loads an icon that was baked ahead of time - a PNG file in the game's streaming
        /// assets, named by the hash of the asset's own name.
        /// </summary>
        private static Sprite LoadBaked(object asset)
        {
            try
            {
                if (!(asset is UnityEngine.Object uo) || uo == null) return null;
                // The lookup happens once. If either method is missing, baked icons stay off for
                // the session.
                if (!_bakedResolved)
                {
                    _bakedResolved = true;
                    _hashCompute = typeof(Hash128).GetMethod("Compute", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                    _loadImage = GameBridge.FindType("UnityEngine.ImageConversion")?.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                }
                if (_hashCompute == null || _loadImage == null) return null;

                // The file name is the text form of Hash128.Compute over the asset's name.
                string hash = _hashCompute.Invoke(null, new object[] { uo.name })?.ToString();
                if (string.IsNullOrEmpty(hash)) return null;
                string file = System.IO.Path.Combine(Application.streamingAssetsPath, "BakedIcons", "Cosmetics", hash + ".png");
                if (!System.IO.File.Exists(file)) return null;

                // LoadImage replaces the 2x2 size with the PNG's own size.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
                // A PNG that does not decode is discarded along with its texture.
                if (!(bool)_loadImage.Invoke(null, new object[] { t, System.IO.File.ReadAllBytes(file) })) { UnityEngine.Object.Destroy(t); return null; }
                t.hideFlags = HideFlags.HideAndDontSave;
                // The pivot is at the centre, with 100 pixels per unit.
                return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch { return null; }
        }

        // ---- Addressables loading without the game's own helper ------------------------

        /// <summary>A specialised, reusable way to call Addressables.LoadAssetAsync&lt;Sprite&gt;.</summary>
        private static MethodInfo _loadAsset; private static bool _addrResolved;

        private static object StartLoad(object asset)
        {
            object key = asset.GetType().GetField("iconRef", Inst)?.GetValue(asset);
            // A missing or null iconRef means no published icon, and Make goes on to Fallback.
            if (key == null) return null;
            var valid = key.GetType().GetMethod("RuntimeKeyIsValid", Type.EmptyTypes);
            // A key type without RuntimeKeyIsValid is tried as it is.
            if (valid != null && !(bool)valid.Invoke(key, null)) return null;

            // LoadAssetAsync<T> is a generic method definition, so it is closed over Sprite
            // once and then reused for every load.
            if (!_addrResolved)
            {
                _addrResolved = true;
                Type addr = GameBridge.FindType("UnityEngine.AddressableAssets.Addressables");
                // Picks the overload that takes a single object key.
                var def = addr?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                               .FirstOrDefault(m => m.Name == "LoadAssetAsync" && m.IsGenericMethodDefinition
                                                && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(object));
                _loadAsset = def?.MakeGenericMethod(typeof(Sprite));
                if (_loadAsset == null) Plugin.Log.LogWarning("Addressables.LoadAssetAsync not found - skins are shown with letters.");
            }
            // Returns the operation handle, or null when the method was not found.
            return _loadAsset?.Invoke(null, new[] { key });
        }

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            // Stops at engine base types, so only fields declared by the cosmetic's own classes
            // are read.
            while (t != null && t != typeof(ScriptableObject) && t != typeof(UnityEngine.Object) && t != typeof(object))
            {
                // DeclaredOnly together with the walk up BaseType also collects private fields of
                // base classes, which one GetFields call would miss.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
                t = t.BaseType;
            }
        }

        /// <summary>Every object a cosmetic references - its model, sprite, material, texture.</summary>
        private static IEnumerable<object> Values(object asset)
        {
            foreach (var f in Fields(asset.GetType()))
            {
                object value;
                try { value = f.GetValue(asset); } catch { continue; }
                // Lists are flattened so their elements count as references. Null elements are
                // skipped.
                if (value is System.Collections.IList list && !(value is string))
                {
                    foreach (var v in list) if (v != null) yield return v;
                }
                else if (value != null) yield return value;
            }
        }

        /// <summary>
        /// Unity's == treats a destroyed object as null, so destroyed references are dropped here.
        /// </summary>
        private static bool Alive(object o) => o is UnityEngine.Object u && u != null;

        private static Icon Make(int id, out bool pending)
        {
            // Stays false unless an Addressables load is started below.
            pending = false;
            object asset = GameBridge.AssetObject(id);
            if (asset == null) return null;

            // 1 - a ready-made sprite the asset references.
            Sprite picture = Values(asset).Where(Alive).OfType<Sprite>().FirstOrDefault();
            // These counters feed only the diagnostics summary in Finish.
            if (picture != null) { _bySprite++; return new Icon { Sprite = picture }; }

            // 2 - a baked icon from the game's streaming assets.
            Sprite baked = LoadBaked(asset);
            if (baked != null) { _byBaked++; return new Icon { Sprite = baked }; }

            // 3 - the icon the game publishes, fetched with Addressables. The load is
            //     left pending and collected by PollLoads.
            if (!_loading.ContainsKey(id))
            {
                object op = null;
                try { op = StartLoad(asset); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Icon load for cosmetic {id} failed: {ex.GetBaseException().Message}"); }
                if (op != null) { _loading[id] = op; pending = true; return null; }
            }

            // 4 - the model itself, rendered by the game's renderer.
            return Fallback(id);
        }

        private static Icon Fallback(int id)
        {
            object asset = GameBridge.AssetObject(id);
            if (asset == null) return null;
            // Computed once and shared by the render step and the texture step.
            var candidates = Values(asset).Where(Alive).ToList();

            // 4 - the model, rendered with the game's own engine.
            if (!_renderBroken)
            {
                // Once a render has thrown, _renderBroken skips this step for every later icon.
                foreach (var c in candidates)
                {
                    // Candidates are tried in field order, and the first one that gives a
                    // non-empty render wins.
                    var go = c is GameObject g ? g : (c as Component)?.gameObject;
                    if (go == null) continue;
                    var model = BuildModel(go);
                    if (model == null) continue;
                    var tex = RenderIcon(model);
                    // The model is kept so RenderLive can draw it again at other angles.
                    if (tex != null) { _models[id] = model; _byRender++; return new Icon { Texture = tex }; }
                }
            }

            // 5 - any picture at all, left as it comes.
            var anyTexture = candidates.OfType<Texture>().FirstOrDefault();
            if (anyTexture != null) { _byTexture++; return new Icon { Texture = anyTexture }; }

            return null;   // shown as a placeholder
        }

        // ---- the renderer ------------------------------------------------------------

        private static GameObject _rig;
        private static Camera _cam;
        private static RenderTexture _rt, _liveRt;

        private static void EnsureRig()
        {
            // The rig is built on the first draw and reused for every later one.
            if (_cam != null) return;
            _rig = new GameObject("SkinTradeIconRig");
            UnityEngine.Object.DontDestroyOnLoad(_rig);
            // Hidden and unsaved, so it stays out of the hierarchy and out of scene saves.
            _rig.hideFlags = HideFlags.HideAndDontSave;
            _rig.transform.position = new Vector3(0, -5000, 0);   // far from the mine

            var camGo = new GameObject("Camera");
            camGo.transform.SetParent(_rig.transform, false);
            _cam = camGo.AddComponent<Camera>();
            _cam.enabled = false;                     // Render() is how it runs, once
            _cam.clearFlags = CameraClearFlags.SolidColor;
            // The clear is transparent, so alpha marks exactly the drawn pixels. RenderIcon relies
            // on that.
            _cam.backgroundColor = new Color(0, 0, 0, 0);
            // Bit 31 is Layer, so the camera sees only meshes drawn on that layer.
            _cam.cullingMask = 1 << Layer;  // the icon layer only
            _cam.fieldOfView = 22f;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;

            // Two fixed directional lights make every icon read the same way.
            AddLight(new Vector3(40, -35, 0), 1.15f);
            AddLight(new Vector3(-20, 150, 0), 0.45f);
        }

        private static void AddLight(Vector3 euler, float intensity)
        {
            var go = new GameObject("Light");
            go.transform.SetParent(_rig.transform, false);
            go.transform.rotation = Quaternion.Euler(euler);
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = intensity;
            l.color = new Color(1f, 0.96f, 0.9f);
            // Same mask as the camera, so these lights reach only the icon layer.
            l.cullingMask = 1 << Layer;
            l.shadows = LightShadows.None;
        }

        private struct Part
        {
            public Mesh Mesh;
            public Matrix4x4 Matrix;       // from the model's own space into the rig's
            public Material[] Materials;
        }

        private sealed class Model
        {
            public List<Part> Parts;
            public Bounds Bounds;          // in the rig's space
        }

        /// <summary>Everything that draws of a cosmetic, expressed in render space.</summary>
        private static Model BuildModel(GameObject prefab)
        {
            var parts = new List<Part>();
            // With toRoot, part matrices are relative to the prefab root, so the prefab's own
            // position does not matter.
            var toRoot = prefab.transform.worldToLocalMatrix;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers are skipped, but inactive children are still included because
                // of the true argument.
                if (!r.enabled) continue;
                if (r.GetType().Name.Contains("Particle")) continue;
                // A skinned mesh uses its sharedMesh as stored, with no bone pose applied.
                Mesh mesh = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                parts.Add(new Part { Mesh = mesh, Matrix = toRoot * r.transform.localToWorldMatrix, Materials = r.sharedMaterials });
            }
            // Nothing drawable means no model, and Fallback moves on to the next candidate.
            if (parts.Count == 0) return null;

            bool any = false; Bounds b = default;
            foreach (var p in parts)
            {
                var mb = p.Mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving the 8 corners. For
                    // example, i = 5 gives (+x, -y, +z).
                    var c = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 world = p.Matrix.MultiplyPoint3x4(c);
                    // The first corner seeds the bounds so that the origin is not pulled in by the
                    // default value.
                    if (!any) { b = new Bounds(world, Vector3.zero); any = true; }
                    else b.Encapsulate(world);
                }
            }
            return new Model { Parts = parts, Bounds = b };
        }

        private static bool Draw(Model m, float yaw, RenderTexture target)
        {
            EnsureRig();
            // This is the bounding sphere's radius. The floor keeps a zero-size model from giving
            // a zero distance.
            float radius = Mathf.Max(m.Bounds.extents.magnitude, 0.001f);
            Vector3 center = _rig.transform.position;

            // A fixed view: a slight downward tilt, the given turn, and a distance at which
            // the whole model fits with a little margin.
            Matrix4x4 view = Matrix4x4.TRS(center, Quaternion.Euler(10, yaw, 0), Vector3.one)
                             * Matrix4x4.Translate(-m.Bounds.center);
            // The distance at which that sphere fits the field of view, plus 2%. A fieldOfView of
            // 22 gives sin 11° ≈ 0.191, so radius 1 sits about 5.35 away.
            float dist = radius / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
            // With identity rotation the camera looks along +z at the rig centre.
            _cam.transform.position = center + new Vector3(0, 0, -dist);
            _cam.transform.rotation = Quaternion.identity;
            // The clip planes bracket the model with room to spare. The near plane never drops
            // below 0.001.
            _cam.nearClipPlane = Mathf.Max(0.001f, dist - radius * 2);
            _cam.farClipPlane = dist + radius * 2;
            _cam.targetTexture = target;

            foreach (var p in m.Parts)
                for (int sub = 0; sub < p.Mesh.subMeshCount; sub++)
                {
                    var mats = p.Materials;
                    // Submeshes beyond the material count reuse the last material. A null material
                    // skips that submesh.
                    Material mat = mats != null && mats.Length > 0 ? mats[Mathf.Min(sub, mats.Length - 1)] : null;
                    // Queued for _cam only, on the icon layer, and drawn by the Render() call
                    // below.
                    if (mat != null) UnityEngine.Graphics.DrawMesh(p.Mesh, view * p.Matrix, mat, Layer, _cam, sub);
                }

            try { _cam.Render(); return true; }
            catch (Exception ex)
            {
                _renderBroken = true;
                Plugin.Log.LogWarning("Rendering cosmetic previews is not possible here - using placeholders. " + ex.GetBaseException().Message);
                return false;
            }
        }

        private static Texture2D RenderIcon(Model m)
        {
            // The icon is turned 155°. _rt is created on first use and reused after that.
            if (!Draw(m, 155f, _rt ?? CreateRt(ref _rt))) return null;

            var prevActive = RenderTexture.active;
            // ReadPixels reads from the active render texture, so _rt is made active and the
            // previous one is restored afterwards.
            RenderTexture.active = _rt;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            tex.Apply();
            RenderTexture.active = prevActive;

            // A render that drew nothing is worse than no picture.
            int filled = 0;
            var px = tex.GetPixels32();
            // An alpha above 10 of 255 counts as drawn. Fewer than 30 of the 25,600 pixels means
            // the render is discarded.
            for (int i = 0; i < px.Length; i++) if (px[i].a > 10) filled++;
            if (filled < 30) { UnityEngine.Object.Destroy(tex); return null; }
            return tex;
        }

        private static RenderTexture CreateRt(ref RenderTexture rt, int size = Size)
        {
            rt = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32) { antiAliasing = 1 };
            rt.Create();
            return rt;
        }

        /// <summary>Draws a cosmetic's model small, into a texture, for use as a 3D prop sitting on the table.</summary>
        public static Texture RenderLive(int id, float yaw)
        {
            // Only ids whose icon came from a render have a model here.
            if (_renderBroken || !_models.TryGetValue(id, out var model)) return null;
            if (_liveRt == null) CreateRt(ref _liveRt, 256);
            // Returns the shared _liveRt, so each call overwrites whatever the previous call drew.
            return Draw(model, yaw, _liveRt) ? _liveRt : null;
        }
    }
}
