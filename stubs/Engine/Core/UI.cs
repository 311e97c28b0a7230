// Stand-in for the engine's UI modules (UnityEngine.UI, EventSystems, Events), TextMeshPro and the
// rendering modules (Rendering, Universal): settings and state only, nothing drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool isRootCanvas => !transform.parentT || !transform.parentT.GetComponentInParent<Canvas>(true);

        [ThreadStatic] static bool fitting;

        // A root screen-space canvas covers the screen: its rectangle is the screen in canvas units,
        // scaled by its CanvasScaler, with its middle at the screen's middle.
        internal static void Fit(RectTransform rt)
        {
            if (fitting || rt.gameObject == null) return;
            var cv = rt.gameObject.GetComponent<Canvas>();
            if (!cv || cv.renderMode == RenderMode.WorldSpace || !cv.isRootCanvas) return;
            fitting = true;
            try
            {
                var sc = rt.gameObject.GetComponent<CanvasScaler>();
                float s = sc ? sc.ScaleFor(new Vector2(Screen.width, Screen.height)) : 1f;
                cv.scaleFactor = s;
                rt.rawAnchorMin = rt.rawAnchorMax = Vector2.zero;
                rt.rawPivot = new Vector2(0.5f, 0.5f);
                rt.size = new Vector2(Screen.width / s, Screen.height / s);
                rt.localScl = new Vector3(s, s, s);
                rt.localRot = Quaternion.identity;
                var p = rt.parentT;
                var want = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                var local = p ? p.worldToLocalMatrix.MultiplyPoint3x4(want) : want;
                rt.rawAnchoredPosition = local; rt.z = 0;
                if (p) { var ps = p.lossyScale; rt.localScl = new Vector3(s / ps.x, s / ps.y, s / ps.z); }
            }
            finally { fitting = false; }
        }
        internal static void FitAll()
        {
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (c.transform is RectTransform rt) Fit(rt);
        }
    }

    public class CanvasRenderer : Component
    {
        public void SetAlpha(float a) => alpha = a;
        float alpha = 1f;
        public float GetInheritedAlpha()
        {
            float a = alpha;
            foreach (var g in GetComponentsInParent<CanvasGroup>(true)) a *= g.alpha;
            return a;
        }
    }
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);

    [Serializable]
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => calls.Add(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToList()) c(); }
    }
    [Serializable]
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => calls.Add(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 v) { foreach (var c in calls.ToList()) c(v); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public BaseInputModule currentInputModule => GetComponents<BaseInputModule>().FirstOrDefault(m => m.enabled) ?? GetComponent<BaseInputModule>();
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// This stub only stores the object. Unlike Unity, it sends no deselect event to the old
        /// selection and no select event to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject g) => currentSelectedGameObject = g;
        protected virtual void OnEnable() { if (current == null) current = this; }
        protected virtual void OnDisable() { if (current == this) current = null; }
    }
    public class BaseEventData { }
    public class PointerEventData : BaseEventData { }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public Material material { get; set; }
    }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour
    {
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public TextAnchor childAlignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        internal float ScaleFor(Vector2 screen)
        {
            // ConstantPhysicalSize falls back to scaleFactor here, while Unity works out that
            // mode's scale from the screen's DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            var r = referenceResolution;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(screen.x / r.x, screen.y / r.y);
                case ScreenMatchMode.Shrink: return Mathf.Max(screen.x / r.x, screen.y / r.y);
                default:
                    return Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(screen.x / r.x, 2f), Mathf.Log(screen.y / r.y, 2f), matchWidthOrHeight));
            }
        }
    }
}

namespace UnityEngine
{
    [Serializable]
    public class RectOffset { public int left, right, top, bottom; }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, Justified = 528
    }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16 }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public struct ScriptableRenderContext { }

    // The render callbacks the frame raises for each enabled camera, by depth.
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        internal static void Begin(ScriptableRenderContext c, Camera cam) { Camera.current = cam; beginCameraRendering?.Invoke(c, cam); }
        internal static void End(ScriptableRenderContext c, Camera cam) { endCameraRendering?.Invoke(c, cam); Camera.current = null; }
    }

    public class RenderPipelineAsset : ScriptableObject { }
    public static class GraphicsSettings { public static RenderPipelineAsset currentRenderPipeline { get; set; } }

    public class VolumeComponent : ScriptableObject { public bool active = true; }
    public class VolumeProfile : ScriptableObject { public List<VolumeComponent> components = new List<VolumeComponent>(); }
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float weight = 1f;
        public float priority;
        public VolumeProfile sharedProfile;
        /// <summary>
        /// The getter returns the shared asset itself, so edits made through it reach every Volume
        /// that uses the asset. Unity's getter instead makes a copy of sharedProfile for this
        /// Volume on first read and returns that copy from then on.
        /// </summary>
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool on) => isActive = on;
    }
    public class FullScreenPassRendererFeature : ScriptableRendererFeature { }
    public enum CameraRenderType { Base, Overlay }
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; }
        public List<Camera> cameraStack { get; } = new List<Camera>();
        public bool renderPostProcessing { get; set; }
        public int volumeLayerMask { get; set; } = 1;
    }
}

namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour { }
}
