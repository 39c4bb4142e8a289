// Stand-in for UnityEngine's Camera, Canvas, CanvasGroup and RectTransformUtility. Cameras project (perspective or orthographic)
// so that WorldToScreenPoint is right; their screen is the target texture when one is set. A root Canvas drives its RectTransform:
// overlay = screen pixels (size / scaleFactor, scaled by scaleFactor), camera mode = a plane at planeDistance filling the view.
// Not rebuilt: the renderer. Camera.Render draws nothing.
using System.Linq;
using StandIn.Unity;

namespace UnityEngine
{
    /// <summary>
    /// Only two clear modes exist in this stub, with the same numbers Unity gives them; Unity's
    /// CameraClearFlags also has Depth and Nothing, and Color as another name for SolidColor.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;

        /// <summary>Pixel size of what the camera renders to: its target texture, else the screen.</summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// aspect can only be read in this stub and always follows the pixel size, falling back to
        /// 1 when the height is zero; Unity's Camera.aspect can also be set, which overrides that
        /// ratio until ResetAspect is called.
        /// </summary>
        public float aspect => pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f;

        /// <summary>The first enabled, active camera tagged "MainCamera".</summary>
        public static Camera main => EngineWorld.W._objects.OfType<Camera>()
            .FirstOrDefault(c => !c._destroyed && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));

        /// <summary>Draws nothing: the renderer is not rebuilt.</summary>
        public void Render() { }

        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>World point to screen pixels (origin bottom-left); z = distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (p - t.position);
            float w = pixelWidth, h = pixelHeight;
            float nx, ny;
            if (orthographic)
            {
                nx = local.x / (orthographicSize * aspect);
                ny = local.y / orthographicSize;
            }
            else
            {
                float z = Mathf.Abs(local.z) < 1E-07f ? 1E-07f : local.z;
                nx = local.x / (z * TanHalf * aspect);
                ny = local.y / (z * TanHalf);
            }
            return new Vector3((nx + 1f) * 0.5f * w, (ny + 1f) * 0.5f * h, local.z);
        }

        // The ray through a screen point; origin on the plane at the given distance (near plane by default).
        internal void Ray(Vector2 s, out Vector3 origin, out Vector3 dir, float atDistance = float.NaN)
        {
            var t = transform;
            float nx = s.x / pixelWidth * 2f - 1f, ny = s.y / pixelHeight * 2f - 1f;
            float d = float.IsNaN(atDistance) ? nearClipPlane : atDistance;
            if (orthographic)
            {
                var local = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, d);
                origin = t.position + t.rotation * local;
                dir = t.forward;
            }
            else
            {
                var local = new Vector3(nx * TanHalf * aspect, ny * TanHalf, 1f);
                dir = (t.rotation * local).normalized;
                origin = t.position + t.rotation * (local * d);
            }
        }
    }

    [NeedsRectTransform]
    public sealed class Canvas : Behaviour
    {
        float _scaleFactor = 1f;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get => _scaleFactor; set => _scaleFactor = value > 0.0001f ? value : 0.0001f; }
        public int sortingOrder { get; set; }

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform._parent; t != null; t = t._parent)
                    if (t._go.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform._parent; t != null; t = t._parent)
                    if (t._go.GetComponent(typeof(Canvas)) is Canvas c) top = c;
                return top;
            }
        }

        public static Material GetDefaultCanvasMaterial()
        {
            var w = EngineWorld.W;
            if (w.DefaultUiMaterial == null) w.DefaultUiMaterial = new Material("Default UI Material");
            return w.DefaultUiMaterial;
        }

        internal override void OnAdded() { if (transform is RectTransform rt) rt._canvas = this; }
        internal override void OnEngineDestroy() { if (transform is RectTransform rt && rt._canvas == this) rt._canvas = null; }
        internal override void AfterClone(System.Collections.Generic.Dictionary<Object, Object> map)
        {
            base.AfterClone(map);
            if (transform is RectTransform rt) rt._canvas = this;
        }

        internal bool IsRootDriving(RectTransform rt) => renderMode != RenderMode.WorldSpace && isRootCanvas;

        // Writes the driven placement into the canvas's own RectTransform (fields only, no re-entry).
        internal void Drive(RectTransform rt)
        {
            var cam = renderMode == RenderMode.ScreenSpaceCamera ? worldCamera : null;
            if (cam != null && cam._destroyed) cam = null;
            float pw = cam != null ? cam.pixelWidth : Screen.width;
            float ph = cam != null ? cam.pixelHeight : Screen.height;
            float s = _scaleFactor;
            Vector3 worldPos;
            Quaternion worldRot;
            float worldScale;
            if (cam == null)
            {
                worldPos = new Vector3(pw * 0.5f, ph * 0.5f, 0f);
                worldRot = Quaternion.identity;
                worldScale = s;
            }
            else
            {
                var ct = cam.transform;
                float d = planeDistance;
                worldPos = ct.position + ct.forward * d;
                worldRot = ct.rotation;
                float viewHeight = cam.orthographic ? 2f * cam.orthographicSize : 2f * d * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                worldScale = viewHeight * s / ph;
            }
            rt._anchorMin = rt._anchorMax = Vector2.zero;
            rt._pivot = new Vector2(0.5f, 0.5f);
            rt._sizeDelta = new Vector2(pw / s, ph / s);
            var parent = rt._parent;
            Vector3 local = parent == null ? worldPos : parent.worldToLocalMatrix.MultiplyPoint3x4(worldPos);
            var pr = parent is RectTransform prt ? prt.rect : new Rect(0f, 0f, 0f, 0f);
            rt._anchoredPosition = new Vector2(local.x - pr.x, local.y - pr.y);
            rt._lp = new Vector3(0f, 0f, local.z);
            rt._lr = parent == null ? worldRot : Quaternion.Inverse(parent.rotation) * worldRot;
            var ps = parent != null ? parent.lossyScale : Vector3.one;
            rt._ls = new Vector3(worldScale / (ps.x != 0f ? ps.x : 1f), worldScale / (ps.y != 0f ? ps.y : 1f), worldScale / (ps.z != 0f ? ps.z : 1f));
        }
    }

    /// <summary>
    /// Unity's CanvasGroup also has ignoreParentGroups; this stub keeps only alpha, interactable
    /// and blocksRaycasts.
    /// </summary>
    [NeedsRectTransform]
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Screen point (pixels, y up) onto the rect's plane, in the rect's local space. A null camera means an overlay canvas,
        /// where world units are screen pixels.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            Vector3 origin, dir;
            if (cam == null) { origin = new Vector3(screenPoint.x, screenPoint.y, -100000f); dir = Vector3.forward; }
            else cam.Ray(screenPoint, out origin, out dir);
            var normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(dir, normal);
            if (Mathf.Abs(denom) < 1E-08f) return false;
            float t = Vector3.Dot(rect.position - origin, normal) / denom;
            if (t < 0f) return false;
            worldPoint = origin + dir * t;
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
    }
}
