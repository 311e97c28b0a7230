// Stand-in for the engine's plain components and assets: cameras, canvases, audio, renderers,
// materials, textures, physics (casts hit box colliders; touches send the physics messages),
// IMGUI (prints what is drawn) and screenshots.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float aspect => rect.width * Screen.width / Math.Max(1f, rect.height * Screen.height);
        public RenderTexture targetTexture { get; set; }
        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public static Camera current { get; internal set; }

        // Perspective projection into this camera's viewport: 0..1 across its part of the screen, z the distance ahead.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p);
            var s = transform.lossyScale;
            local = new Vector3(local.x * s.x, local.y * s.y, local.z * s.z);
            if (Math.Abs(local.z) < 1e-6f) return new Vector3(0.5f, 0.5f, 0f);
            float t = Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return new Vector3(0.5f + local.x / (local.z * t * aspect) / 2f, 0.5f + local.y / (local.z * t) / 2f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float t = Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return transform.TransformPoint(new Vector3((v.x - 0.5f) * 2f * v.z * t * aspect, (v.y - 0.5f) * 2f * v.z * t, v.z));
        }
        public Ray ViewportPointToRay(Vector3 v) => new Ray(transform.position, ViewportToWorldPoint(new Vector3(v.x, v.y, 1f)) - transform.position);
    }

    public class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }
    public class AudioClip : Object { public float length { get; set; } }
    // A source plays its clip for the clip's length (a looping one until stopped).
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        bool playing;
        float startedAt;
        public bool isPlaying => playing && clip && (loop || Time.time - startedAt < clip.length);
        /// <summary>
        /// A plain stored value that never moves with playback, while Unity's reports the play
        /// position in seconds.
        /// </summary>
        public float time { get; set; }
        public void Play() { playing = true; startedAt = Time.time; }
        public void Stop() => playing = false;
        public void Pause() => playing = false;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, float> globals = new Dictionary<int, float>();
        public static int PropertyToID(string n) => ids.TryGetValue(n, out var i) ? i : ids[n] = ids.Count + 1;
        public static float GetGlobalFloat(string n) => GetGlobalFloat(PropertyToID(n));
        public static float GetGlobalFloat(int id) => globals.TryGetValue(id, out var v) ? v : 0f;
        public static void SetGlobalFloat(string n, float v) => globals[PropertyToID(n)] = v;
        public static void SetGlobalFloat(int id, float v) => globals[id] = v;
        /// <summary>
        /// Any name gives a new shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string n) => new Shader { name = n };
        /// <summary>
        /// Every shader reports no properties here, while Unity counts the properties the shader
        /// declares.
        /// </summary>
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int i) => "";
        public Rendering.ShaderPropertyType GetPropertyType(int i) => Rendering.ShaderPropertyType.Float;
    }

    public class Material : Object
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 2000;
        public int passCount => 1;
        public string[] shaderKeywords { get; set; } = new string[0];
        public Material(Shader s) { shader = s; }
        /// <summary>
        /// Copies only the shader, name and floats, so color, render queue and keywords stay at
        /// their defaults, while Unity's copy constructor takes all of the source's properties.
        /// </summary>
        public Material(Material m) { shader = m?.shader; name = m?.name; if (m != null) foreach (var kv in m.floats) floats[kv.Key] = kv.Value; }
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public void SetFloat(int id, float v) => floats[id] = v;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public void Clear() => floats.Clear();
        public void SetFloat(string n, float v) => floats[Shader.PropertyToID(n)] = v;
        public void SetFloat(int id, float v) => floats[id] = v;
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public bool isEmpty => floats.Count == 0;
        internal void CopyTo(MaterialPropertyBlock o) { o.floats.Clear(); foreach (var kv in floats) o.floats[kv.Key] = kv.Value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        bool ownsMaterials;
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!ownsMaterials) { sharedMaterials = sharedMaterials.Select(m => m ? new Material(m) : m).ToArray(); ownsMaterials = true; }
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }
        [NonSerialized] readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public void GetPropertyBlock(MaterialPropertyBlock b) => block.CopyTo(b);
        public void SetPropertyBlock(MaterialPropertyBlock b) { if (b == null) block.Clear(); else b.CopyTo(block); }
        public bool HasPropertyBlock() => !block.isEmpty;
        /// <summary>
        /// Always a one-metre cube at the object's position, while Unity gives the world-space box
        /// around the mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public bool forceRenderingOff { get; set; }
    }
    public class MeshRenderer : Renderer { }
    /// <summary>
    /// The mesh getter hands back the shared mesh itself, while Unity's getter makes the filter its
    /// own copy on first access.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class Mesh : Object { public int vertexCount { get; set; } }
    public static class SystemInfo
    {
        /// <summary>
        /// Always the null device, which Unity reports only when running without graphics.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static bool graphicsUVStartsAtTop => false;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 c, Vector3 s) { center = c; size = s; }
        public Vector3 extents => size / 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public class Texture : Object { public virtual int width { get; set; } public virtual int height { get; set; } }
    public class RenderTexture : Texture { }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public class Texture2D : Texture
    {
        Color32[] px;
        public Texture2D(int w, int h) { width = w; height = h; px = new Color32[w * h]; }
        /// <summary>
        /// The format and mipmap arguments are ignored.
        /// </summary>
        public Texture2D(int w, int h, TextureFormat f, bool mips) : this(w, h) { }
        static Texture2D white;
        public static Texture2D whiteTexture => white ??= Filled(4, 4, Color.white);
        static Texture2D Filled(int w, int h, Color c) { var t = new Texture2D(w, h); for (int i = 0; i < t.px.Length; i++) t.px[i] = c; return t; }
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        /// <summary>
        /// Does nothing here, while Unity uploads the pixels to the graphics card.
        /// </summary>
        public void Apply() { }
    }
    public class Sprite : Object { public Texture2D texture { get; set; } public Rect rect { get; set; } }

    // A blank image of the screen's size; the engine draws nothing here.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string path)
        {
            // Writes an all-black image at one eighth of the screen's width and height at once,
            // while Unity writes the rendered frame at full size once the frame ends.
            try { File.WriteAllBytes(path, Png.Encode(Screen.width / 8, Screen.height / 8, null)); }
            catch (Exception e) { Debug.LogWarning("screenshot not written: " + e.Message); }
        }
        /// <summary>
        /// A blank texture, while Unity's holds the rendered frame.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    }

    // A minimal PNG writer (stored, uncompressed deflate blocks), for the blank placeholder images.
    internal static class Png
    {
        internal static byte[] Encode(int w, int h, Color32[] px)
        {
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    var c = px != null ? px[y * w + x] : new Color32(0, 0, 0, 255);
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(255);
                }
            }
            var data = raw.ToArray();
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x01);
            for (int i = 0; i < data.Length || i == 0; i += 65535)
            {
                int n = Math.Min(65535, data.Length - i);
                z.WriteByte((byte)(i + n >= data.Length ? 1 : 0));
                z.WriteByte((byte)n); z.WriteByte((byte)(n >> 8)); z.WriteByte((byte)~n); z.WriteByte((byte)(~n >> 8));
                z.Write(data, i, n);
            }
            uint a = 1, b = 0;
            foreach (var d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
            WriteUInt32BigEndian(z, (b << 16) | a);
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var hdr = new MemoryStream(); WriteUInt32BigEndian(hdr, (uint)w); WriteUInt32BigEndian(hdr, (uint)h); hdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(o, "IHDR", hdr.ToArray()); Chunk(o, "IDAT", z.ToArray()); Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }
        static void WriteUInt32BigEndian(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] d)
        {
            WriteUInt32BigEndian(s, (uint)d.Length);
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(d).ToArray();
            s.Write(td, 0, td.Length);
            uint crc = 0xffffffff;
            foreach (var x in td) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1; }
            WriteUInt32BigEndian(s, ~crc);
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int GetMask(params string[] names) => names.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
        // The engine's own layers, then each other name gets the next free layer from 8 on.
        static readonly List<string> layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null };
        /// <summary>
        /// Unity returns -1 for a name with no layer defined, while here any new name is added to
        /// the list and gets the next free index.
        /// </summary>
        public static int NameToLayer(string n)
        {
            if (!layers.Contains(n)) layers.Add(n);
            return layers.IndexOf(n);
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 o, Vector3 d) { origin = o; direction = d.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    // A box of this size around its object's position, turned and scaled with it.
    public class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }
    public class CapsuleCollider : Collider { }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public GameObject gameObject => collider ? collider.gameObject : null;
        public Transform transform => collider ? collider.transform : null;
    }

    // Casts and touches only: a ray hits the nearest enabled box collider of an active object on the
    // mask's layers (triggers too, unless the cast ignores them) and not one it starts inside; other
    // collider shapes are not hit. Touches send the physics messages once, when they begin (Touches).
    // No forces, no falling.
    public static class Physics
    {
        static HashSet<(int, int)> touching = new HashSet<(int, int)>();

        // After the fixed update: a collider coming within an enabled trigger sends the trigger's
        // object OnTriggerEnter(the other collider); two solid colliders, one with a Rigidbody,
        // starting to touch send each side OnCollisionEnter with the other's collider. Spheres lie
        // round their object's position; spheres and boxes only.
        internal static void Touches()
        {
            var all = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled && (c is SphereCollider || c is BoxCollider)).ToList();
            var now = new HashSet<(int, int)>();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    Collider a = all[i], b = all[j];
                    bool solid = !a.isTrigger && !b.isTrigger;
                    // Only solid pairs need a Rigidbody here, while Unity sends trigger messages
                    // only when one side has a Rigidbody too.
                    if (solid && !a.attachedRigidbody && !b.attachedRigidbody || !Overlap(a, b)) continue;
                    var key = (Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID()));
                    now.Add(key);
                    if (touching.Contains(key)) continue;
                    if (solid)
                    {
                        Send(a, "OnCollisionEnter", new Collision { collider = b });
                        Send(b, "OnCollisionEnter", new Collision { collider = a });
                    }
                    // Only the trigger's own object hears OnTriggerEnter here, while Unity sends
                    // it to the other collider's object as well.
                    if (a.isTrigger) Send(a, "OnTriggerEnter", b);
                    if (b.isTrigger) Send(b, "OnTriggerEnter", a);
                }
            touching = now;
        }

        static void Send<T>(Collider to, string message, T arg)
        {
            foreach (var b in to.GetComponents<MonoBehaviour>()) if (!b.destroyed) b.Message(message, arg);
        }

        static bool Overlap(Collider a, Collider b)
        {
            if (a is BoxCollider && b is SphereCollider) (a, b) = (b, a);
            if (a is SphereCollider s)
            {
                Vector3 p = s.transform.position;
                float r = Radius(s);
                if (b is SphereCollider t) return (t.transform.position - p).magnitude <= r + Radius(t);
                // The box's point nearest the sphere's centre, found in the box's own space.
                var box = (BoxCollider)b;
                Vector3 local = box.transform.worldToLocalMatrix.MultiplyPoint3x4(p), h = box.size / 2f;
                for (int i = 0; i < 3; i++) local[i] = Mathf.Clamp(local[i], -h[i], h[i]);
                return (box.transform.localToWorldMatrix.MultiplyPoint3x4(local) - p).magnitude <= r;
            }
            // Two boxes are apart when their corners have a gap along one of the boxes' face
            // directions or along an edge of one crossed with an edge of the other.
            var x = (BoxCollider)a;
            var y = (BoxCollider)b;
            var ex = new[] { x.transform.right, x.transform.up, x.transform.forward };
            var ey = new[] { y.transform.right, y.transform.up, y.transform.forward };
            var axes = ex.Concat(ey).Concat(ex.SelectMany(e => ey.Select(f => Vector3.Cross(e, f)))).Where(v => v.sqrMagnitude > 1e-9f);
            Vector3[] cx = Corners(x), cy = Corners(y);
            return axes.All(v => cx.Max(c => Vector3.Dot(c, v)) >= cy.Min(c => Vector3.Dot(c, v)) && cy.Max(c => Vector3.Dot(c, v)) >= cx.Min(c => Vector3.Dot(c, v)));
        }

        static float Radius(SphereCollider s)
        {
            var k = s.transform.lossyScale;
            return s.radius * Mathf.Max(Math.Abs(k.x), Math.Max(Math.Abs(k.y), Math.Abs(k.z)));
        }

        static Vector3[] Corners(BoxCollider box)
        {
            var h = box.size / 2f;
            return Enumerable.Range(0, 8).Select(i => box.transform.localToWorldMatrix.MultiplyPoint3x4(
                new Vector3(i % 2 == 0 ? -h.x : h.x, i / 2 % 2 == 0 ? -h.y : h.y, i / 4 == 0 ? -h.z : h.z))).ToArray();
        }

        /// <summary>
        /// The default mask here takes every layer, while Unity's default leaves out the Ignore
        /// Raycast layer.
        /// </summary>
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(o, d, max, mask, q, out hit);
        public static bool Raycast(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = -1) => Cast(o, d, max, mask, QueryTriggerInteraction.UseGlobal, out _);
        public static bool Raycast(Ray r, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(r.origin, r.direction, max, mask, q, out hit);
        public static bool Linecast(Vector3 a, Vector3 b) => Linecast(a, b, out _);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(a, b - a, (b - a).magnitude, mask, q, out hit);

        static bool Cast(Vector3 o, Vector3 d, float max, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            if (d.sqrMagnitude < 1e-12f) return false;
            d = d.normalized;
            foreach (var box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if (!box.enabled || (mask & 1 << box.gameObject.layer) == 0 || box.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                // In the box's own space the ray is lo + ld * t, t still in world metres; the slabs
                // give where it enters and leaves.
                var w = box.transform.worldToLocalMatrix;
                Vector3 lo = w.MultiplyPoint3x4(o), ld = w.MultiplyVector(d), high = box.size / 2f, low = -high;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity, side = 0f;
                int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(ld[i]) < 1e-9f)
                    {
                        if (lo[i] < low[i] || lo[i] > high[i]) exit = float.NegativeInfinity;
                        continue;
                    }
                    float t0 = (low[i] - lo[i]) / ld[i], t1 = (high[i] - lo[i]) / ld[i];
                    if (t0 > t1) (t0, t1) = (t1, t0);
                    if (t0 > enter) { enter = t0; axis = i; side = -Math.Sign(ld[i]); }
                    exit = Math.Min(exit, t1);
                }
                if (axis < 0 || enter < 0f || enter > exit || enter > max || hit.collider && enter >= hit.distance) continue;
                // The entered face's normal in the world: that row of the world-to-local matrix.
                var n = axis == 0 ? new Vector3(w.m00, w.m01, w.m02) : axis == 1 ? new Vector3(w.m10, w.m11, w.m12) : new Vector3(w.m20, w.m21, w.m22);
                hit = new RaycastHit { point = o + d * enter, normal = (n * side).normalized, distance = enter, collider = box };
            }
            return hit.collider;
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only alignment, wrapping, font size and font style, so the text colour and
        /// background in normal are not carried over, unlike Unity's copy.
        /// </summary>
        public GUIStyle(GUIStyle other) { if (other != null) { alignment = other.alignment; wordWrap = other.wordWrap; fontSize = other.fontSize; fontStyle = other.fontStyle; } }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }
    public class GUIStyleState { public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; } }
    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    // What a frame draws with IMGUI; the screen's stand-in prints it when it changes.
    public static class GUI
    {
        static readonly List<string> frame = new List<string>();
        static string last = "";
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        // Called with every changed screen (each drawn text on a line); printed to the console by default.
        public static Action<string> Shown = s => Console.WriteLine(s.Length == 0 ? "[screen] (nothing drawn)" : "[screen]\n" + s);
        public static string Drawn => last;
        internal static void BeginFrame() => frame.Clear();
        internal static void EndFrame()
        {
            var now = string.Join("\n", frame);
            if (now != last) { last = now; Shown?.Invoke(now); }
        }
        static void Put(Rect r, string text) { if (!string.IsNullOrEmpty(text)) frame.Add(text); }
        public static void Label(Rect r, string text) => Put(r, text);
        public static void Label(Rect r, string text, GUIStyle s) => Put(r, text);
        /// <summary>
        /// Never reports a click, so code behind a button never runs here, while Unity returns true
        /// on the frame the button is clicked.
        /// </summary>
        public static bool Button(Rect r, string text) { Put(r, "[" + text + "]"); return false; }
        /// <summary>
        /// Draws nothing here; only text reaches the recorded frame.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) { }
    }
}
