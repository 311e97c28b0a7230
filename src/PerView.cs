using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PeakSplitScreen
{
    // Each seat's camera sees only what belongs to its own player. While one camera renders, the other
    // seats' objects are hidden and their volumes muted. The seat's own body is ghosted and its own
    // backpack hidden. Overlays, item render features, ghosts and the fall and pass out effects all
    // follow the seat they belong to.
    internal static class PerView
    {
        private static readonly int VertexGhost = Shader.PropertyToID("_VertexGhost");

        internal static int DebugCameras;
        internal static int DebugFog;
        internal static bool MeasureGhosts;
        /// <summary>
        /// Indexed directly by seat number. The loops here run from 1, so five slots hold seats 1
        /// to 4.
        /// </summary>
        private static readonly List<Renderer>[] seatRenderers = new List<Renderer>[Split.MaxPlayers + 1];
        private static readonly List<Volume>[] seatVolumes = new List<Volume>[Split.MaxPlayers + 1];
        /// <summary>
        /// What Begin switched off for the current camera. Restore switches it back on.
        /// </summary>
        private static readonly List<Renderer> hidden = new List<Renderer>();
        private static readonly List<(Volume v, float w)> muted = new List<(Volume v, float w)>();
        private static readonly List<Renderer> scratch = new List<Renderer>();

        private static Volume fallVol, passVol;

        // The camera a CameraQuad follows, and how far in front of that camera the quad sits.
        private static readonly AccessTools.FieldRef<CameraQuad, Camera> quadCam = AccessTools.FieldRefAccess<CameraQuad, Camera>("cam");
        private static readonly AccessTools.FieldRef<CameraQuad, float> quadDistance = AccessTools.FieldRefAccess<CameraQuad, float>("distance");
        private static readonly List<CameraQuad> worldQuads = new List<CameraQuad>();
        /// <summary>
        /// -100 makes the first call scan at once, since more than five seconds seem to have
        /// passed.
        /// </summary>
        private static float worldQuadsAt = -100f;
        // Copies of player 1's overlay quads on the other players' cameras, indexed by seat. The copies
        // follow the state of the original quad.
        private static readonly Dictionary<CameraQuad, GameObject[]> quadCopies = new Dictionary<CameraQuad, GameObject[]>();
        private static float quadsScannedAt = -100f;
        private static readonly List<CameraQuad> deadQuads = new List<CameraQuad>();
        private static readonly MaterialPropertyBlock quadBlock = new MaterialPropertyBlock();
        private static readonly AccessTools.FieldRef<PointPinger, float> lastPing = AccessTools.FieldRefAccess<PointPinger, float>("_timeLastPinged");
        private static readonly List<ScreenVFX> overlays = new List<ScreenVFX>();
        private static readonly List<PlayerGhost> ghosts = new List<PlayerGhost>();
        /// <summary>
        /// Indexed by [owner seat, viewing seat]. Nothing here ever clears it.
        /// </summary>
        internal static readonly bool[,] GhostSeen = new bool[Split.MaxPlayers + 1, Split.MaxPlayers + 1];
        /// <summary>
        /// Ghost transforms turned towards the current camera, with the rotation each had before.
        /// </summary>
        private static readonly List<(Transform t, Quaternion q)> turned = new List<(Transform, Quaternion)>();

        // A local player's body, with the materials whose ghosting is set for each camera.
        private sealed class Body { internal HideTheBody hider; internal Material[] mats; internal int ghost = -1; }
        private static readonly Dictionary<Character, Body> bodies = new Dictionary<Character, Body>();
        private static readonly AccessTools.FieldRef<HideTheBody, Character> bodyChar = AccessTools.FieldRefAccess<HideTheBody, Character>("character");

        private static readonly AccessTools.FieldRef<ItemRenderFeatureManager, ScriptableRendererFeature> featureOf =
            AccessTools.FieldRefAccess<ItemRenderFeatureManager, ScriptableRendererFeature>("rendererFeature");
        private static readonly Dictionary<ItemRenderFeatureManager, int> featureSeat = new Dictionary<ItemRenderFeatureManager, int>();
        private static readonly HashSet<ScriptableRendererFeature> features = new HashSet<ScriptableRendererFeature>();
        private static readonly float[] fall = new float[Split.MaxPlayers + 1], pass = new float[Split.MaxPlayers + 1];

        private static HarmonyMethod M(string name) => new HarmonyMethod(typeof(PerView), name);

        internal static void Patch(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(HideTheBody), "Update"), prefix: M("BodyUpdate"));
            h.Patch(AccessTools.Method(typeof(HideTheBody), "Toggle"), postfix: M("BodyToggled"));
            h.Patch(AccessTools.Method(typeof(CharacterBackpackHandler), "LateUpdate"), transpiler: M("BackpackShown"));
            h.Patch(AccessTools.Method(typeof(BackpackOnBackVisuals), "IsInteractible"), postfix: M("NotOwnBackpack"));
            h.Patch(AccessTools.Method(typeof(ItemRenderFeatureManager), "setFeatureActive"), prefix: M("FeatureFor"));
            h.Patch(AccessTools.Method(typeof(StaminaBar), "Update"), postfix: M("BarUpdate"));
            h.Patch(AccessTools.Method(typeof(FallPost), "Update"), prefix: M("FallUpdate"));
            h.Patch(AccessTools.Method(typeof(PassOutPost), "Update"), prefix: M("PassOutUpdate"));
            h.Patch(AccessTools.Method(typeof(CameraQuad), "LateUpdate"), prefix: M("QuadCamera"));
            h.Patch(AccessTools.Method(typeof(PointPinger), "DoPing"), prefix: M("PingFromOwnView"));
            h.Patch(AccessTools.Method(typeof(PlayerGhost), "RPCA_InitGhost"), postfix: M("GhostMade"));

            RenderPipelineManager.beginCameraRendering += Begin;
            RenderPipelineManager.endCameraRendering += End;
        }

        // The objects that belong to one seat. Their renderers are hidden and their volumes muted in
        // every other seat's view.
        internal static void SetSeatObjects(int seat, IEnumerable<GameObject> roots)
        {
            // Destroyed roots are dropped.
            List<GameObject> live = roots.Where(r => r).ToList();
            // Inactive children are included, so objects that switch on later are still hidden in
            // the other views.
            seatRenderers[seat] = live.SelectMany(r => r.GetComponentsInChildren<Renderer>(true)).ToList();
            seatVolumes[seat] = live.SelectMany(r => r.GetComponentsInChildren<Volume>(true)).ToList();
        }

        // Each overlay quad follows its own player's camera.
        private static void QuadCamera(CameraQuad __instance)
        {
            if (!Split.Active || !Split.ViewsReady) return;
            // When the owner's seat has no camera, the quad keeps the camera it had.
            Camera c = Split.CamOf(Owners.Of(__instance));
            if (c) quadCam(__instance) = c;
        }

        // Player 1's overlay quads that do not belong to a seat get a copy on each other player's camera.
        // Each copy follows the original's active state, enabled state, material and property block.
        private static void SyncQuadCopies()
        {
            if (!Split.ViewsReady) return;
            // The scene is scanned at most every five seconds of unscaled time, so a new quad can
            // wait up to that long for its copies.
            if (Time.unscaledTime - quadsScannedAt > 5f)
            {
                quadsScannedAt = Time.unscaledTime;
                // Quads in a seat's list already show only in their own view and need no copies.
                HashSet<Renderer> placed = new HashSet<Renderer>(
                    Enumerable.Range(1, Split.Count).Where(k => seatRenderers[k] != null).SelectMany(k => seatRenderers[k]));
                // The copies are CameraQuads too, so they are excluded. Otherwise each scan would
                // copy them again.
                foreach (CameraQuad q in UnityEngine.Object.FindObjectsByType<CameraQuad>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (q && !quadCopies.ContainsKey(q) && Owners.Of(q) == 1
                        && !placed.Contains(q.GetComponent<Renderer>()) && !IsQuadCopy(q))
                    {
                        // The array is indexed by seat. Slots 0 and 1 stay empty.
                        GameObject[] copies = new GameObject[Split.MaxPlayers + 1];
                        for (int v = 2; v <= Split.Count; v++)
                        {
                            Camera c = Split.CamOf(v);
                            if (c)
                            {
                                // The copy is parented to the other camera with its local
                                // placement kept, so it sits the same way in front of that camera.
                                GameObject g = UnityEngine.Object.Instantiate(q.gameObject, c.transform, false);
                                g.name = q.name + " (Player " + v + ")";
                                copies[v] = g;
                            }
                        }
                        // The quad is recorded even when some seat had no camera yet. Later scans
                        // skip it, so that seat gets no copy.
                        quadCopies[q] = copies;
                    }
            }
            deadQuads.Clear();
            foreach (KeyValuePair<CameraQuad, GameObject[]> kv in quadCopies)
            {
                CameraQuad original = kv.Key;
                // A destroyed quad still works as a dictionary key. It is collected here and
                // removed after the loop, since the dictionary cannot change while it is being
                // walked.
                if (!original) { deadQuads.Add(original); continue; }
                Renderer src = original.GetComponent<Renderer>();
                bool active = original.gameObject.activeInHierarchy;
                for (int v = 2; v <= Split.Count; v++)
                {
                    GameObject g = kv.Value[v];
                    if (!g) continue;
                    if (g.activeSelf != active) g.SetActive(active);
                    if (active && src)
                    {
                        Renderer r = g.GetComponent<Renderer>();
                        if (r.enabled != src.enabled) r.enabled = src.enabled;
                        if (r.sharedMaterial != src.sharedMaterial) r.sharedMaterial = src.sharedMaterial;
                        if (src.HasPropertyBlock()) { src.GetPropertyBlock(quadBlock); r.SetPropertyBlock(quadBlock); }
                    }
                }
            }
            foreach (CameraQuad q in deadQuads)
            {
                foreach (GameObject g in quadCopies[q]) if (g) UnityEngine.Object.Destroy(g);
                quadCopies.Remove(q);
            }
        }

        private static bool IsQuadCopy(CameraQuad q)
        {
            foreach (KeyValuePair<CameraQuad, GameObject[]> kv in quadCopies)
                foreach (GameObject g in kv.Value)
                    if (g && g == q.gameObject) return true;
            return false;
        }

        // Each player's own overlays show in his own view. Everyone else's are hidden there, both the
        // original quads and their copies.
        private static void OwnQuads(int s)
        {
            foreach (KeyValuePair<CameraQuad, GameObject[]> kv in quadCopies)
            {
                // Player 1's view draws the original. Every other view hides it and draws only its
                // own copy.
                if (s != 1 && kv.Key) Hide(kv.Key.GetComponent<Renderer>());
                for (int v = 2; v <= Split.Count; v++)
                    if (v != s && kv.Value[v]) Hide(kv.Value[v].GetComponent<Renderer>());
            }
        }

        private static void Hide(Renderer r)
        {
            // Only renderers this call actually switched off are recorded. A renderer already
            // hidden earlier for this camera is not added twice.
            if (r && r.enabled) { r.enabled = false; hidden.Add(r); }
        }

        // Player 1's camera quads that are not among any seat's objects are sized to fill the given
        // camera's view and placed in front of it.
        private static void PlaceWorldQuads(Camera cam)
        {
            if (Time.unscaledTime - worldQuadsAt > 5f)
            {
                worldQuadsAt = Time.unscaledTime;
                worldQuads.Clear();
                HashSet<Renderer> placed = new HashSet<Renderer>(
                    Enumerable.Range(1, Split.Count).Where(k => seatRenderers[k] != null).SelectMany(k => seatRenderers[k]));
                worldQuads.AddRange(UnityEngine.Object.FindObjectsByType<CameraQuad>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .Where(q => q && Owners.Of(q) == 1 && !placed.Contains(q.GetComponent<Renderer>())));
            }
            Transform ct = cam.transform;
            foreach (CameraQuad q in worldQuads)
            {
                if (!q || !q.isActiveAndEnabled) continue;
                // The distance is counted from the near clip plane, so the quad sits in front of
                // the near plane and is not clipped.
                float d = cam.nearClipPlane + quadDistance(q);
                // The three corners at depth d give the size of the view at that distance. With a
                // 60° vertical field of view and d = 1, the height is 2·tan(30°) ≈ 1.155 and the
                // width is that times the aspect ratio.
                Vector3 bl = cam.ViewportToWorldPoint(new Vector3(0f, 0f, d));
                Vector3 tl = cam.ViewportToWorldPoint(new Vector3(0f, 1f, d));
                Vector3 br = cam.ViewportToWorldPoint(new Vector3(1f, 0f, d));
                q.transform.localScale = new Vector3(Vector3.Distance(bl, br), Vector3.Distance(bl, tl), 1f);
                // The quad's centre lies on the camera's forward axis at depth d, matching the
                // viewport centre at that depth.
                q.transform.SetPositionAndRotation(ct.position + ct.forward * d, ct.rotation);
            }
        }

        // Logs how the first two cameras, the volumes, the camera quads, the renderer features and
        // anything fog related are set up.
        internal static void FogFacts()
        {
            // Only readable, non-indexed properties of simple types are listed. A getter that
            // throws is left out.
            string Props(object target) => target == null ? "none" : string.Join(", ", target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0
                    && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string)
                        || typeof(UnityEngine.Object).IsAssignableFrom(p.PropertyType)
                        || p.PropertyType == typeof(LayerMask) || p.PropertyType == typeof(Rect)))
                .Select(p => { try { object v = p.GetValue(target);
                    return p.Name + "=" + (v is UnityEngine.Object o ? (o ? o.name : "null") : v); } catch { return null; } })
                .Where(x => x != null));
            Camera a = Split.CamOf(1), b = Split.CamOf(2);
            string[] pa = Props(a).Split(new[] { ", " }, StringSplitOptions.None), pb = Props(b).Split(new[] { ", " }, StringSplitOptions.None);
            // Position, viewport rectangles and names are expected to differ between seats, so
            // they are filtered out of the differences.
            Debug.Log("[SplitScreen] fog facts: camera differences 1 vs 2: " + string.Join(" | ",
                pa.Zip(pb, (x, y) => x == y ? null : x + " / " + y).Where(x => x != null && !x.StartsWith("transform") && !x.StartsWith("rect") && !x.StartsWith("pixelRect") && !x.StartsWith("name"))));
            // URP keeps part of a camera's settings on its additional camera data component.
            Component CameraData(Camera c) => c.GetComponents<Component>().FirstOrDefault(x => x && x.GetType().Name == "UniversalAdditionalCameraData");
            string[] da = Props(CameraData(a)).Split(new[] { ", " }, StringSplitOptions.None), db = Props(CameraData(b)).Split(new[] { ", " }, StringSplitOptions.None);
            Debug.Log("[SplitScreen] fog facts: URP camera data 1 vs 2: " + string.Join(" | ",
                da.Zip(db, (x, y) => x == y ? null : x + " / " + y).Where(x => x != null)) + " ; camera 1 data: " + string.Join(", ", da));
            Debug.Log("[SplitScreen] fog facts: components on camera 1: " + string.Join(", ", a.GetComponents<Component>().Select(c => c.GetType().Name))
                + " ; camera 2: " + string.Join(", ", b.GetComponents<Component>().Select(c => c.GetType().Name)));
            foreach (Volume v in UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
                Debug.Log(string.Format("[SplitScreen] fog facts: volume {0} seat {1} global {2} weight {3} priority {4} layer {5} profile {6}: {7}",
                    v.name, Owners.Of(v), v.isGlobal, v.weight, v.priority, v.gameObject.layer, v.sharedProfile ? v.sharedProfile.name : null,
                    string.Join(",", v.sharedProfile ? v.sharedProfile.components.Where(x => x.active).Select(x => x.GetType().Name) : new string[0])));
            foreach (CameraQuad q in UnityEngine.Object.FindObjectsByType<CameraQuad>(FindObjectsSortMode.None))
                Debug.Log(string.Format("[SplitScreen] fog facts: camera quad {0} seat {1} shader {2}",
                    string.Join("/", q.GetComponentsInParent<Transform>(true).Reverse().Select(t => t.name)), Owners.Of(q),
                    q.GetComponent<Renderer>()?.sharedMaterial?.shader?.name));
            RenderPipelineAsset urp = GraphicsSettings.currentRenderPipeline;
            // The renderer data list is read by reflection. Only its first entry is inspected.
            Array rendererDataList = urp?.GetType().GetProperty("rendererDataList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(urp) as Array;
            object rendererData = rendererDataList != null && rendererDataList.Length > 0 ? rendererDataList.GetValue(0) : null;
            System.Collections.IEnumerable feats = rendererData?.GetType().GetProperty("rendererFeatures")?.GetValue(rendererData) as System.Collections.IEnumerable;
            if (feats != null) Debug.Log("[SplitScreen] fog facts: renderer features: " + string.Join(", ", feats.Cast<ScriptableObject>().Where(f => f).Select(f =>
                string.Format("{0} ({1}) {2}", f.name, f.GetType().Name, f.GetType().GetProperty("isActive")?.GetValue(f)))));
            // Any behaviour whose type name contains "Fog" in any letter case is logged.
            foreach (MonoBehaviour m in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(m => m && m.GetType().Name.IndexOf("Fog", StringComparison.OrdinalIgnoreCase) >= 0))
                Debug.Log(string.Format("[SplitScreen] fog facts: {0} on {1} seat {2} enabled {3} at {4}", m.GetType().Name, m.name, Owners.Of(m), m.enabled, m.transform.position));
        }

        // A ping is cast from the middle of the pinging player's own camera and sent to everyone.
        private static bool PingFromOwnView(PointPinger __instance)
        {
            if (!Split.Active || !Split.ViewsReady) return true;
            // A character with no local seat falls back to player 1's camera.
            Camera cam = Split.CamOf(Math.Max(1, Split.SeatOfChar(__instance.character)));
            // Without a camera, the game's own ping runs.
            if (!cam) return true;
            // The ray has no range limit and only hits the terrain map layer.
            if (Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out RaycastHit hit, float.PositiveInfinity, HelperFunctions.LayerType.TerrainMap.ToLayerMask()))
            {
                lastPing(__instance) = Time.time; // the game's own ping code is skipped, so its last ping time is set here
                // RpcTarget.All includes the sender, so the pinging screen shows its own ping too.
                __instance.GetComponent<PhotonView>().RPC("ReceivePoint_Rpc", RpcTarget.All, hit.point, hit.normal);
            }
            // The game's ping is skipped even when the ray hits nothing. Then nothing is sent and
            // the last ping time stays as it was.
            return false;
        }

        // Gathers the screen overlays that have a renderer.
        internal static void CollectOverlays()
        {
            overlays.Clear();
            // Inactive overlays are gathered too. Overlays without a renderer are left out.
            overlays.AddRange(UnityEngine.Object.FindObjectsByType<ScreenVFX>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(v => v && v.renderer));
            // During an automatic test, log how player 2's injury overlay and the cameras are set up.
            if (Runner.AutoTestWanted)
            {
                ScreenVFX inj = overlays.FirstOrDefault(v => v.name.Contains("Injury") && Owners.Of(v) == 2);
                if (inj)
                {
                    Renderer r = inj.renderer;
                    var mf = r.GetComponent<MeshFilter>();
                    Material m = r.sharedMaterial;
                    string from = string.Join("/", inj.GetComponentsInParent<Transform>(true).Reverse().Select(t => t.name));
                    Debug.Log(string.Format("[SplitScreen] overlay facts: {0}; shader {1} queue {2} passes {3} keywords [{4}]; mesh {5} verts {6} bounds {7}; ",
                        from, m?.shader?.name, m?.renderQueue, m?.passCount, string.Join(",", m?.shaderKeywords ?? new string[0]), mf?.sharedMesh?.name, mf?.sharedMesh?.vertexCount, r.bounds)
                        + string.Format("local pos {0} scale {1}; components {2}; parent components {3}; ", inj.transform.localPosition, inj.transform.lossyScale,
                            string.Join(",", inj.GetComponents<Component>().Select(c => c.GetType().Name)), string.Join(",", inj.transform.parent.GetComponents<Component>().Select(c => c.GetType().Name)))
                        + "cameras: " + string.Join(", ", Enumerable.Range(1, Split.Count).Select(k =>
                            { Camera c = Split.CamOf(k); var d = c ? c.GetComponent<UniversalAdditionalCameraData>() : null;
                              return string.Format("{0}: target {1} type {2} stack {3} post {4}", k, c?.targetTexture, d?.renderType, d?.cameraStack?.Count, d?.renderPostProcessing); })));
                }
            }
        }

        internal static void Reset()
        {
            // Hidden renderers and muted volumes are put back before the lists that record them
            // are dropped.
            Restore();
            Array.Clear(seatRenderers, 0, seatRenderers.Length);
            Array.Clear(seatVolumes, 0, seatVolumes.Length);
            overlays.Clear();
            worldQuads.Clear();
            worldQuadsAt = -100f;
            foreach (GameObject[] copies in quadCopies.Values)
                foreach (GameObject g in copies) if (g) UnityEngine.Object.Destroy(g);
            quadCopies.Clear();
            quadsScannedAt = -100f;
            bodies.Clear();
            ghosts.Clear();
            featureSeat.Clear();
            // Every known feature is switched off, so none stays on for all cameras.
            foreach (ScriptableRendererFeature f in features) if (f != null) f.SetActive(false);
            features.Clear();
            passVol = null;
            fallVol = null;
        }

        // Before a seat's camera renders, the other seats' renderers are hidden and their volumes muted.
        // The overlays, renderer features, bodies and ghosts are then set for this seat.
        private static void Begin(ScriptableRenderContext context, Camera cam)
        {
            // Cameras that belong to no seat are left as the game set them.
            if (!Split.Active || !Split.ViewsReady) return;
            int s = Split.SeatOfCamera(cam);
            if (s == 0) return;
            try
            {
                // Anything still hidden or muted from an earlier camera is put back first, so this
                // camera starts from the game's own state.
                Restore();
                for (int v = 1; v <= Split.Count; v++)
                {
                    if (v == s) continue;
                    if (seatRenderers[v] is { } rs)
                        foreach (Renderer r in rs)
                            if (r && r.enabled && r.gameObject.activeInHierarchy) { r.enabled = false; hidden.Add(r); }
                    if (seatVolumes[v] is { } vs)
                        foreach (Volume vol in vs)
                            if (vol && vol.weight != 0f) { muted.Add((vol, vol.weight)); vol.weight = 0f; }
                }
                // This seat's own amount of the fall and pass out effects.
                if (fallVol) fallVol.weight = fall[s];
                if (passVol) passVol.weight = pass[s];
                PlaceWorldQuads(cam);
                OwnQuads(s);
                Features(s);
                Bodies(s);
                Ghosts(s, cam);
                if (MeasureGhosts) SeeGhosts(s);
                if (DebugFog > 0)
                {
                    // Each rendered camera uses up one count, so the count is split over all the
                    // seats' cameras.
                    DebugFog--;
                    var ct = cam.transform;
                    Debug.Log(string.Format("[SplitScreen] fog check camera {0} (player {1}) at {2:F1}: ",
                            cam.name, s, ct.position)
                        + string.Join(" | ", worldQuads.Where(q => q).Select(q =>
                        { var r = q.GetComponent<Renderer>();
                          return string.Format("{0} active {1} drawn {2} local {3:F2} layer {4} in camera mask {5} in a seat list {6} hidden {7}",
                              q.name, q.isActiveAndEnabled, r ? r.enabled.ToString() : "no renderer", ct.InverseTransformPoint(q.transform.position),
                              q.gameObject.layer, (cam.cullingMask & (1 << q.gameObject.layer)) != 0,
                              Array.FindIndex(seatRenderers, l => l != null && r && l.Contains(r)), r && hidden.Contains(r)); }))
                        + string.Format(" ; globals FogEnabled {0} _FogSphereSize {1}",
                            Shader.GetGlobalFloat("FogEnabled"), Shader.GetGlobalFloat("_FogSphereSize")));
                }
                if (DebugCameras > 0)
                {
                    DebugCameras--;
                    IEnumerable<ScreenVFX> playing = UnityEngine.Object.FindObjectsByType<ScreenVFX>(FindObjectsSortMode.None)
                        .Where(v => v.renderer && v.gameObject.activeInHierarchy);
                    Debug.Log(string.Format("[SplitScreen] test camera {0} (player {1}) at {2} rect {3}: hides {4}; playing overlays: ",
                            cam.name, s, cam.transform.position, cam.rect, hidden.Count)
                        + string.Join(", ", playing.Select(v => string.Format("{0} of player {1} at {2} drawn {3} in seat list {4} parent {5}",
                            v.name, Owners.Of(v), v.transform.position, v.renderer.enabled,
                            Array.FindIndex(seatRenderers, l => l != null && l.Contains(v.renderer)), v.transform.parent?.name))));
                }
            }
            catch (Exception e) { Patches.Report("PerView.Begin", e); }
        }

        // After a camera has rendered, everything hidden or muted for it is put back.
        private static void End(ScriptableRenderContext context, Camera cam)
        {
            // Restore runs only when this camera changed something.
            if (hidden.Count > 0 || muted.Count > 0) Restore();
            // The ghosts turned towards this camera get their own rotation back.
            foreach ((Transform t, Quaternion q) in turned) if (t) t.rotation = q;
            turned.Clear();
        }

        // Records which players' ghosts are drawn for this seat's camera.
        private static void SeeGhosts(int s)
        {
            foreach (PlayerGhost g in UnityEngine.Object.FindObjectsByType<PlayerGhost>(FindObjectsSortMode.None))
            {
                // Ghosts of players outside the local seats get seat 0 and are skipped.
                int owner = g.m_owner ? Split.SeatOfChar(g.m_owner) : 0;
                if (owner <= 0 || g.PlayerRenderers == null) continue;
                bool shown = g.PlayerRenderers.Any(r => r && r.enabled && r.gameObject.activeInHierarchy);
                if (shown) GhostSeen[owner, s] = true;
            }
        }

        // A new ghost of a local player has all of its renderers switched on. Which screen shows it is
        // decided for each camera.
        private static void GhostMade(PlayerGhost __instance)
        {
            if (!Split.Active || !__instance.m_owner || Split.SeatOfChar(__instance.m_owner) == 0) return;
            // Every part is switched on here. Ghosts hides them again only while their owner's own
            // camera renders.
            foreach (Renderer r in __instance.PlayerRenderers) if (r) r.enabled = true;
            foreach (Renderer r in __instance.EyeRenderers) if (r) r.enabled = true;
            if (__instance.mouthRenderer) __instance.mouthRenderer.enabled = true;
            if (__instance.accessoryRenderer) __instance.accessoryRenderer.enabled = true;
            // The third eye shows only while the accessory object is inactive.
            if (__instance.thirdEye && __instance.accessoryRenderer) __instance.thirdEye.SetActive(!__instance.accessoryRenderer.gameObject.activeSelf);
            if (!ghosts.Contains(__instance)) ghosts.Add(__instance);
        }

        // A ghost is hidden on its own player's screen. On every other screen it is turned to face that
        // camera.
        private static void Ghosts(int s, Camera cam)
        {
            if (ghosts.Count == 0) return;
            // Destroyed ghosts are dropped before the walk.
            ghosts.RemoveAll(g => !g);
            foreach (PlayerGhost g in ghosts)
            {
                if (!g.m_owner || !g.gameObject.activeInHierarchy) continue;
                if (Split.SeatOfChar(g.m_owner) == s)
                {
                    // Only active children are gathered. The scratch list is reused so no list is
                    // made per camera.
                    g.GetComponentsInChildren<Renderer>(false, scratch);
                    foreach (Renderer r in scratch)
                        if (r.enabled) { r.enabled = false; hidden.Add(r); }
                }
                else
                {
                    Transform t = g.transform;
                    // The rotation is saved before turning, so End can put it back after this
                    // camera.
                    turned.Add((t, t.rotation));
                    Vector3 to = cam.transform.position - t.position;
                    // When the camera sits at the ghost's position, there is no direction to look
                    // along, so the rotation is left alone.
                    if (to.sqrMagnitude > 0.0001f) t.rotation = Quaternion.LookRotation(to);
                }
            }
        }

        private static void Restore()
        {
            foreach (Renderer r in hidden) if (r) r.enabled = true;
            hidden.Clear();
            foreach ((Volume v, float w) in muted) if (v) v.weight = w;
            muted.Clear();
        }

        // The game's own hiding of a local player's body is skipped, because Bodies sets it for each
        // camera.
        private static bool BodyUpdate(HideTheBody __instance)
            => !Split.Active || Split.SeatOfChar(bodyChar(__instance)) <= 0;

        // When the game toggles a body, its materials are gathered again the next time they are needed.
        private static void BodyToggled(HideTheBody __instance)
        {
            // Clearing the materials makes the next SetGhost gather them again and write the ghost
            // state anew.
            foreach (Body b in bodies.Values) if (b.hider == __instance) b.mats = null;
        }

        private static Body BodyOf(Character c)
        {
            // A cached entry whose HideTheBody was destroyed is replaced by a fresh lookup.
            if (bodies.TryGetValue(c, out Body b) && b.hider) return b;
            HideTheBody h = c.GetComponentInChildren<HideTheBody>(true);
            // Dummies and characters without a HideTheBody get null and are not cached, so they
            // are looked up again on every call.
            if (!h || h.isDummy) return null;
            return bodies[c] = new Body { hider = h };
        }

        // Sets _VertexGhost on the materials of the body, head, sash, medal, costumes, face and hats, and
        // switches the shadow casters to match.
        private static void SetGhost(Body b, bool ghost)
        {
            int want = ghost ? 1 : 0;
            if (b.mats == null)
            {
                HideTheBody h = b.hider;
                var rs = new List<Renderer> { h.body, h.headRend, h.sash, h.medal };
                if (h.costumes != null) rs.AddRange(h.costumes);
                if (h.face) rs.AddRange(h.face.GetComponentsInChildren<Renderer>());
                if (h.refs != null && h.refs.playerHats != null) rs.AddRange(h.refs.playerHats);
                // Reading Renderer.materials gives this renderer its own material instances, so
                // setting _VertexGhost changes only this body.
                b.mats = rs.Where(r => r).SelectMany(r => r.materials).ToArray();
                // -1 matches neither 0 nor 1, so freshly gathered materials are always written
                // once.
                b.ghost = -1;
            }
            // Bodies runs for every camera, so materials are written only when the wanted state
            // changes.
            if (b.ghost == want) return;
            b.ghost = want;
            foreach (Material m in b.mats) if (m) m.SetFloat(VertexGhost, want);
            // The shadow casters are active exactly while the body is ghosted.
            if (b.hider.shadowCaster) b.hider.shadowCaster.SetActive(ghost);
            if (b.hider.shadowCasterHat) b.hider.shadowCasterHat.SetActive(ghost);
        }

        // For this seat's camera, the seat's own body is ghosted while its player is awake and alive, and
        // so is any body that this seat's character carries.
        private static void Bodies(int s)
        {
            Character me = Split.CharOf(s);
            for (int k = 1; k <= Split.Count; k++)
            {
                Character c = Split.CharOf(k);
                if (!c) continue;
                Body b = BodyOf(c);
                if (b == null) continue;
                // A seat's own body is ghosted unless its player is fully passed out or dead.
                // Another seat's body is ghosted only when this seat's character carries it. When
                // this seat has no character, nothing else is ghosted.
                bool ghost = k == s ? !c.data.fullyPassedOut && !c.data.dead : me && c.data.carrier == me;
                SetGhost(b, ghost);
            }
            // The packs this seat's own character wears are hidden from its own view.
            if (me && !me.data.fullyPassedOut && !me.data.dead && me.refs.backpackHandler is { } handler && handler)
            {
                HideAll(handler.backpackVisuals);
                HideAll(handler.fannypackVisuals);
                HideAll(handler.jetpackVisuals);
                HideAll(handler.rocketpackVisuals);
            }
        }

        private static void HideAll(BackpackOnBackVisuals v)
        {
            // A missing or inactive pack view has nothing drawn to hide.
            if (!v || !v.view || !v.view.activeInHierarchy) return;
            v.view.GetComponentsInChildren<Renderer>(false, scratch);
            foreach (Renderer r in scratch)
                if (r.enabled) { r.enabled = false; hidden.Add(r); }
        }

        // The backpack handler's IsMine check is replaced, so the packs of local split screen players stay
        // shown and Bodies hides them for each camera.
        private static IEnumerable<CodeInstruction> BackpackShown(IEnumerable<CodeInstruction> code)
        {
            MethodInfo isMine = AccessTools.PropertyGetter(typeof(PhotonView), nameof(PhotonView.IsMine));
            MethodInfo swap = AccessTools.Method(typeof(PerView), nameof(MineHidesBackpack));
            int n = 0;
            foreach (CodeInstruction i in code)
            {
                // The swapped call takes the same PhotonView from the stack that the IsMine getter
                // would. It keeps the labels and exception blocks so jumps into this instruction
                // still land.
                if (i.Calls(isMine)) { n++; yield return new CodeInstruction(OpCodes.Call, swap) { labels = i.labels, blocks = i.blocks }; }
                else yield return i;
            }
            // The patched code is still used when the count is off. Only the warning tells that
            // the backpack check was not matched.
            if (n != 1) Debug.LogWarning(string.Format("[SplitScreen] backpack on back: expected one IsMine check, found {0}", n));
        }

        private static bool MineHidesBackpack(PhotonView v)
            => v.IsMine && (!Split.Active || Split.SeatOf(v.OwnerActorNr) <= 0);

        // A player cannot interact with the backpack on her own back.
        private static void NotOwnBackpack(BackpackOnBackVisuals __instance, Character interactor, ref bool __result)
        {
            // This only turns true into false. It never allows an interaction the game refused.
            if (__result && Split.Active && interactor && interactor == __instance.character) __result = false;
        }

        // An item's renderer feature is remembered with the seat that switched it on. Features turns it on
        // only while that seat's camera renders.
        private static bool FeatureFor(ItemRenderFeatureManager __instance, bool active)
        {
            if (!Split.Active) return true;
            ScriptableRendererFeature f = featureOf(__instance);
            // Without a feature, the game's own code runs.
            if (f == null) return true;
            features.Add(f);
            // An owner of zero or less is treated as player 1.
            if (active) featureSeat[__instance] = Math.Max(1, Owners.Of(__instance));
            else featureSeat.Remove(__instance);
            // Before the views exist, the feature follows the game's request for every camera.
            if (!Split.ViewsReady) f.SetActive(active);
            // While split, the game's own switch is always skipped, and Features turns the feature
            // on for each camera.
            return false;
        }

        private static void Features(int s)
        {
            if (features.Count == 0) return;
            foreach (ScriptableRendererFeature f in features)
            {
                if (f == null) continue;
                bool on = false;
                foreach (KeyValuePair<ItemRenderFeatureManager, int> kv in featureSeat)
                    if (kv.Value == s && kv.Key && featureOf(kv.Key) == f) { on = true; break; }
                // The feature is set only when its state differs, since this runs for every
                // camera.
                if (f.isActive != on) f.SetActive(on);
            }
        }

        internal static string FeatureReport()
            => featureSeat.Count == 0 ? "none"
                : string.Join(", ", featureSeat.Where(kv => kv.Key).Select(kv => string.Format("{0} for player {1}", featureOf(kv.Key)?.name, kv.Value)));

        // While split, each stamina bar finds its own status parts if it has none, and is then refreshed.
        private static void BarUpdate(StaminaBar __instance)
        {
            if (!Split.Active) return;
            if (__instance.afflictions is null || __instance.afflictions.Length == 0)
            {
                // The status parts are looked for among the bar's siblings, inactive ones
                // included.
                __instance.afflictions = __instance.transform.parent.GetComponentsInChildren<BarAffliction>(true);
                if (__instance.afflictions.Length > 0)
                    Debug.Log(string.Format("[SplitScreen] stamina bar of player {0}: found its {1} status parts", Owners.Of(__instance), __instance.afflictions.Length));
            }
            // While split, the bar is refreshed every frame.
            __instance.ChangeBar();
        }

        // While split, the game's fall effect is driven by Tick and Begin; only its volume is kept.
        private static bool FallUpdate(FallPost __instance)
        {
            if (!Split.Active) return true;
            // The first volume found is kept for the rest of the session, until Reset.
            if (!fallVol) fallVol = __instance.GetComponent<Volume>();
            return false;
        }

        // The same for the pass out effect.
        private static bool PassOutUpdate(PassOutPost __instance)
        {
            if (!Split.Active) return true;
            if (!passVol) passVol = __instance.GetComponent<Volume>();
            return false;
        }

        // Each seat's fall amount eases towards whether its character is falling. Its pass out amount is
        // the character's own value unless fully passed out. The volumes are on while any seat needs them.
        internal static void Tick()
        {
            if (!Split.Active) return;
            float maxFall = 0f, maxPass = 0f;
            for (int s = 1; s <= Split.Count; s++)
            {
                Character c = Split.CharOf(s);
                if (!c) { fall[s] = pass[s] = 0f; continue; }
                // Each frame closes the fraction Time.deltaTime of the gap to the target. At 60
                // fps that is about 1.7% per frame, so after one second of falling the amount is
                // near 1 - (59/60)^60 ≈ 0.64. Falling while a rocket is active counts as not
                // falling.
                fall[s] = Mathf.Lerp(fall[s], c.data.fallSeconds > 0f && !c.refs.movement.rocketActive ? 1f : 0f, Time.deltaTime);
                // A fully passed out character gets no pass out effect.
                pass[s] = c.data.fullyPassedOut ? 0f : c.data.passOutValue;
                maxFall = Mathf.Max(maxFall, fall[s]);
                maxPass = Mathf.Max(maxPass, pass[s]);
            }
            SyncQuadCopies();
            // Until the views are ready, player 1's amounts are used; after that, Begin sets each
            // camera's weights.
            if (fallVol) { fallVol.enabled = maxFall > 0.0001f; if (!Split.ViewsReady) fallVol.weight = fall[1]; }
            if (passVol) { passVol.enabled = maxPass > 0.0001f; if (!Split.ViewsReady) passVol.weight = pass[1]; }
        }
    }
}
