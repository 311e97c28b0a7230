/*
 * Drives split-screen setup and automated test runs for several local players, and gathers
 * diagnostics along the way. BeginSetup starts a step machine that Close ends, and the menu's
 * input module stays switched off in between. The static helpers fall into three groups. Some are
 * logging hooks with Harmony-style parameters. Some find geometry, such as a tall wall where all
 * seats can stand side by side to climb. Others fake gamepad input: Want and WantAll record a
 * stick and buttons per seat, and Pump turns them into queued state events every frame until
 * pumping is cleared. Seat arrays are indexed from 1 to n, and index 0 is not read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace PeakSplitScreen
{
    public partial class Runner : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it holds the most recently awakened Runner.
        /// </summary>
        internal static Runner I;
        void Awake() { I = this; }

        /// <summary>
        /// Stages of the setup and test sequence; Idle means no sequence is running.
        /// </summary>
        enum Step { Idle, Join, Layout, Menu, Play, Pause, Climb, Drink, Ghost, Loot, Sit }
        Step step = Step.Idle;
        int beganFrame;
        Button solo;
        GUIStyle style;
        BaseInputModule menuInput;

        /// <summary>
        /// Starts the setup flow from the Join step and records the starting frame in beganFrame.
        /// The menu's current input module is disabled so pad presses during joining don't also
        /// drive the menu; Close turns it back on.
        /// </summary>
        internal void BeginSetup(Button soloButton)
        {
            solo = soloButton;
            joined.Clear();
            step = Step.Join;
            beganFrame = Time.frameCount;
            RealPads.Watch();
            // Stays null when no EventSystem exists, and both this method and Close then skip the
            // toggle.
            menuInput = EventSystem.current ? EventSystem.current.currentInputModule : null;
            if (menuInput) menuInput.enabled = false;
        }

        void Close()
        {
            step = Step.Idle;
            if (menuInput) menuInput.enabled = true;
        }

        /// <summary>
        /// Returns the integer that follows the named argument on the command line. For example,
        /// with args "-n 3", ArgInt("-n", 2) gives 3. The fallback is returned if the name is
        /// absent, is the last argument, or is followed by something that is not an integer.
        /// </summary>
        static int ArgInt(string name, int fallback)
        {
            var a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, name);
            int v;
            return i >= 0 && i + 1 < a.Length && int.TryParse(a[i + 1], out v) ? v : fallback;
        }

        /// <summary>
        /// Gates both backpack logging hooks below; while false they return at once.
        /// </summary>
        internal static bool LogBackpack;

        /// <summary>
        /// The parameter names follow Harmony's injected names (original method, patched instance,
        /// argument array), so one hook can log several patched methods.
        /// </summary>
        internal static void LogBackpackStep(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (!LogBackpack) return;
            string chosen = "";
            // For a BackpackWheel, also reports the chosen slice (stash, wear or a slot ID) and
            // whether the backpack's visuals hold a spawned item in that slot.
            if (__instance is BackpackWheel w)
                chosen = !w.chosenSlice.IsSome ? "nothing chosen"
                    : "chosen " + (w.chosenSlice.Value.isStashSlice ? "stash" : w.chosenSlice.Value.isBackpackWear ? "wear" : "slot " + w.chosenSlice.Value.slotID)
                        + ", spawned item there " + (w.chosenSlice.Value.backpackReference.exists && w.chosenSlice.Value.backpackReference.GetVisuals() && w.chosenSlice.Value.backpackReference.GetVisuals().TryGetSpawnedItem(w.chosenSlice.Value.slotID, out var item) ? item.name + " " + item.itemState + " active " + item.gameObject.activeSelf : "NONE");
            // Arguments are shown by component name when they are Components, otherwise by
            // ToString, or as "null".
            Debug.Log($"[SplitScreen] backpack step {__originalMethod.DeclaringType.Name}.{__originalMethod.Name} on {(__instance as Component)?.name} as player {Ctx.Cur} (host {PhotonNetwork.IsMasterClient}) args {string.Join(", ", __args.Select(a => (a as Component)?.name ?? a?.ToString() ?? "null"))} {chosen}");
        }

        internal static void LogItemInteract(Item __instance, Character interactor)
        {
            if (!LogBackpack || !interactor) return;
            Debug.Log($"[SplitScreen] backpack step Item.Interact {__instance.name} ({__instance.itemState}) by {interactor.name} as player {Ctx.Cur}: empty slot {interactor.player.HasEmptySlot(__instance.itemID)}, since equip {Time.time - interactor.refs.items.lastEquippedSlotTime:0.00} s, climbing {interactor.data.isClimbing}, view owner {__instance.photonView.OwnerActorNr} mine {__instance.photonView.IsMine}");
        }

        internal static bool listening;
        /// <summary>
        /// While listening is true, records each sound request with its position, whether the call
        /// returned a non-null result, and the player context it ran under.
        /// </summary>
        internal static void SoundAsked(SFX_Instance SFX, Vector3 position, object __result)
        {
            if (listening) Sounds.Add((SFX, position, __result != null, Ctx.Cur));
        }

        /// <summary>
        /// Merges the world corners of all the given rects into one bounding rect. With no rects, l
        /// stays at MaxValue and r at MinValue, so l &gt; r and an empty Rect is returned.
        /// </summary>
        static Rect ScreenBox(IEnumerable<RectTransform> parts)
        {
            var corners = new Vector3[4];
            float l = float.MaxValue, b = float.MaxValue, r = float.MinValue, t = float.MinValue;
            foreach (var rt in parts)
            {
                rt.GetWorldCorners(corners);
                foreach (var c in corners) { l = Mathf.Min(l, c.x); b = Mathf.Min(b, c.y); r = Mathf.Max(r, c.x); t = Mathf.Max(t, c.y); }
            }
            return l > r ? new Rect() : Rect.MinMaxRect(l, b, r, t);
        }

        /// <summary>
        /// Keeps only graphics that actually show: enabled, with more than 1% alpha both on their
        /// own colour and inherited from parent canvases, and larger than half a unit on each side.
        /// </summary>
        static IEnumerable<RectTransform> Drawn(Transform root) =>
            root.GetComponentsInChildren<Graphic>()
                .Where(g => g.enabled && g.color.a > 0.01f && g.rectTransform.rect.width > 0.5f && g.rectTransform.rect.height > 0.5f && g.canvasRenderer.GetInheritedAlpha() > 0.01f)
                .Select(g => g.rectTransform);

        /// <summary>
        /// Counts how often each PerlinShake is triggered and adds up the amounts, but only while
        /// split views are active and ready.
        /// </summary>
        internal static void CountShake(PerlinShake __instance, float amount)
        {
            if (!Split.Active || !Split.ViewsReady || !__instance) return;
            ShakeCount.TryGetValue(__instance, out var c); ShakeCount[__instance] = c + 1;
            ShakeAmount.TryGetValue(__instance, out var a); ShakeAmount[__instance] = a + amount;
            // Lists which seats' cameras use this shake instance, for example "1+3", or "none" if
            // no seat does.
            string who = string.Join("+", Enumerable.Range(1, Split.Count).Where(k => seatShake[k] == __instance));
            if (who == "") who = "none";
            // Skipping two frames leaves out this hook and the frame that called it, and up to
            // three frames of the remaining callers form the key.
            var st = new StackTrace(2, false);
            string from = string.Join(" < ", Enumerable.Range(0, Math.Min(3, st.FrameCount)).Select(i => st.GetFrame(i).GetMethod()).Where(m => m != null).Select(m => m.DeclaringType?.Name + "." + m.Name));
            string key = $"camera of player {who} (shake asked while running as player {Ctx.Cur}): {from}";
            shakeFrom.TryGetValue(key, out var f);
            shakeFrom[key] = f + 1;
        }

        /// <summary>
        /// Builds the full hierarchy path, such as "Map/Rocks/Cliff1"; a null transform gives "-".
        /// </summary>
        static string PathOf(Transform t) => !t ? "-" : !t.parent ? t.name : PathOf(t.parent) + "/" + t.name;
        /// <summary>
        /// Heading in degrees around the up axis: forward (0,0,1) gives 0 and right (1,0,0) gives
        /// 90.
        /// </summary>
        static float Yaw(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;

        /// <summary>
        /// Casts against terrain and keeps the hit only if its surface is roughly vertical, within
        /// 30 degrees of upright (60 to 120 degrees from up). Otherwise it returns a default hit
        /// whose transform is null.
        /// </summary>
        static RaycastHit WallAt(Vector3 from, Vector3 dir, float dist)
        {
            var h = HelperFunctions.LineCheck(from, from + dir * dist, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
            if (!h.transform) return default;
            float slope = Vector3.Angle(h.normal, Vector3.up);
            return slope >= 60 && slope <= 120 ? h : default;
        }

        /// <summary>
        /// Searches a 61 by 61 grid, spaced 3 m and reaching 90 m each way from around, for flat
        /// ground near a wall tall enough to climb. Each wall is tried in 16 compass directions.
        /// For every match it places n stand points and facing directions, one per seat.
        /// </summary>
        static bool FindClimbWall(Vector3 around, int n, out Vector3[] stands, out Vector3[] faces, out string what)
        {
            stands = null; faces = null; what = "none";
            var found = new List<(float score, Vector3[] stands, Vector3[] faces, string what, float height)>();
            var seen = new HashSet<int>();
            for (float dx = -90f; dx <= 90f; dx += 3f)
            for (float dz = -90f; dz <= 90f; dz += 3f)
            {
                var top = around + new Vector3(dx, 30f, dz);
                var ground = HelperFunctions.LineCheck(top, top + Vector3.down * 70f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                // Each probe drops 70 m from 30 m above the grid point; ground steeper than 20
                // degrees is skipped.
                if (!ground.transform || Vector3.Angle(ground.normal, Vector3.up) > 20f) continue;
                var floorPoint = ground.point;
                for (int k = 0; k < 16; k++)
                {
                    var dir = Quaternion.Euler(0, k * 22.5f, 0) * Vector3.forward;
                    var hit = WallAt(floorPoint + Vector3.up * 1.3f, dir, 2.5f);
                    if (!hit.transform) continue;
                    // Pairs the collider with the direction index so the same wall hit from the
                    // same direction counts once, while other directions stay distinct.
                    int id = hit.collider.GetInstanceID() * 16 + k;
                    var face = Vector3.ProjectOnPlane(hit.normal, Vector3.up).normalized;
                    if (face == Vector3.zero) continue;
                    float tall = 1.3f;
                    // Steps up the wall in 3 m steps, up to 15 m, checking back toward the face
                    // from 1.5 m out. The height stops at the first gap, and walls under 6 m are
                    // rejected.
                    for (float up = 3f; up <= 15f; up += 3f)
                    {
                        var p = hit.point - dir * 0.5f + Vector3.up * (up - 1.3f) + face * 1.5f;
                        if (!WallAt(p, -face, 4f).transform) break;
                        tall = up;
                    }
                    if (tall < 6f) continue;
                    var side = Vector3.Cross(Vector3.up, face).normalized;
                    var seatStands = new Vector3[n]; var seatFaces = new Vector3[n];
                    bool ok = true;
                    for (int i = 0; i < n && ok; i++)
                    {
                        // Seats are spread 1.7 m apart along the wall, centred on the hit. For
                        // example, n = 3 gives offsets of -1.7, 0 and 1.7 m.
                        var start = hit.point + side * ((i - (n - 1) / 2f) * 1.7f) + face * 1.6f;
                        var floor = HelperFunctions.LineCheck(start + Vector3.up * 1f, start + Vector3.down * 2.5f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                        // A seat fails if its floor is missing, differs from the first floor's
                        // height by more than 0.6 m, is steeper than 25 degrees, or has no wall
                        // within 35 degrees of the same facing.
                        if (!floor.transform || Mathf.Abs(floor.point.y - floorPoint.y) > 0.6f || Vector3.Angle(floor.normal, Vector3.up) > 25f) { ok = false; break; }
                        var wall = WallAt(floor.point + Vector3.up * 1.3f, -face, 2.5f);
                        if (!wall.transform) { ok = false; break; }
                        var wallFace = Vector3.ProjectOnPlane(wall.normal, Vector3.up).normalized;
                        if (Vector3.Angle(wallFace, face) > 35f) { ok = false; break; }
                        seatStands[i] = floor.point + Vector3.up * 1.1f + Vector3.ProjectOnPlane(wall.point - floor.point, Vector3.up) + wallFace * 0.9f;
                        seatFaces[i] = -wallFace;
                    }
                    if (!ok || !seen.Add(id)) continue;
                    string path = PathOf(hit.collider.transform);
                    bool natural = Regex.IsMatch(path, "rock|climb|boulder|cliff|stone|mountain", RegexOptions.IgnoreCase);
                    // Score = 1000 if the path names rock-like terrain, plus 10 per metre of
                    // height, minus 0.2 per metre of distance. For example, a 12 m rock face 50 m
                    // away scores 1000 + 120 - 10 = 1110.
                    found.Add(((natural ? 1000f : 0f) + tall * 10f - Vector3.Distance(floorPoint, around) * 0.2f, seatStands, seatFaces, path, tall));
                }
            }
            foreach (var f in found.OrderByDescending(f => f.score).Take(8))
                Debug.Log($"[SplitScreen] climb test wall candidate: score {f.score:0}, {f.height:0} m tall, {f.what}, stand {f.stands[0]}");
            if (found.Count == 0) return false;
            var best = found.OrderByDescending(f => f.score).First();
            stands = best.stands; faces = best.faces; what = $"{best.what} ({best.height:0} m of wall)";
            return true;
        }

        /// <summary>
        /// Returns the control on this pad that the seat's action is bound to, or null if the
        /// action is missing or not bound on that pad.
        /// </summary>
        static InputControl ControlFor(int seat, Gamepad pad, string action)
        {
            var a = Split.ActionsOf(seat)?.FindAction(action);
            if (a == null) return null;
            foreach (var ic in a.controls) if (ic.device == pad) return ic;
            return null;
        }

        /// <summary>
        /// Builds a raw gamepad state from the stick value and the controls to hold. Triggers count
        /// as fully pressed. The control-to-button map is filled the first time each pad is seen,
        /// keyed by its south button.
        /// </summary>
        static GamepadState StateFor(Gamepad pad, Vector2 stick, InputControl[] press)
        {
            if (!buttonOf.ContainsKey(pad.buttonSouth))
            {
                void Map(InputControl c, GamepadButton b) => buttonOf[c] = b;
                Map(pad.buttonSouth, GamepadButton.A); Map(pad.buttonEast, GamepadButton.B); Map(pad.buttonWest, GamepadButton.X); Map(pad.buttonNorth, GamepadButton.Y);
                Map(pad.leftShoulder, GamepadButton.LeftShoulder); Map(pad.rightShoulder, GamepadButton.RightShoulder);
                Map(pad.leftStickButton, GamepadButton.LeftStick); Map(pad.rightStickButton, GamepadButton.RightStick);
                Map(pad.startButton, GamepadButton.Start); Map(pad.selectButton, GamepadButton.Select);
                Map(pad.dpad.up, GamepadButton.DpadUp); Map(pad.dpad.down, GamepadButton.DpadDown); Map(pad.dpad.left, GamepadButton.DpadLeft); Map(pad.dpad.right, GamepadButton.DpadRight);
            }
            var s = new GamepadState { leftStick = stick };
            foreach (var ic in press)
            {
                if (ic == null) continue;
                if (ic == pad.leftTrigger) { s.leftTrigger = 1f; continue; }
                if (ic == pad.rightTrigger) { s.rightTrigger = 1f; continue; }
                if (buttonOf.TryGetValue(ic, out var b)) s = s.WithButton(b, true);
            }
            return s;
        }

        static void Want(int k, Vector2 stick, params InputControl[] press) { wantStick[k] = stick; wantPress[k] = press; }
        /// <summary>
        /// Gives every seat the same stick value. Seat k's pressed list is climb[k] followed by the
        /// kth entry of each extra array. A null climb adds a null entry, which StateFor skips.
        /// </summary>
        void WantAll(int n, Vector2 stick, InputControl[] climb = null, params InputControl[][] more)
        {
            for (int k = 1; k <= n; k++) Want(k, stick, new InputControl[] { climb?[k] }.Concat(more.Select(m => m[k])).ToArray());
        }

        static bool pumping;
        static Vector2 aim;
        static float fpsAvg;
        static float fpsWorstMs;

        /// <summary>
        /// Re-queues each seat's wanted state every frame, because a queued state lasts only until
        /// the next one replaces it.
        /// </summary>
        static IEnumerator Pump(List<Gamepad> pads, int n)
        {
            while (pumping)
            {
                for (int k = 1; k <= n; k++) InputSystem.QueueStateEvent(pads[k], StateFor(pads[k], wantStick[k], wantPress[k] ?? new InputControl[0]));
                yield return null;
            }
            // Once pumping stops, a neutral state releases every faked stick and button.
            for (int k = 1; k <= n; k++) InputSystem.QueueStateEvent(pads[k], new GamepadState());
        }

        /// <summary>
        /// Waits until the frame is rendered, then stores each seat's average luma (Rec. 601
        /// weights, 0 to 255) over its camera viewport. A seat with no camera or no sampled pixels
        /// gets -1.
        /// </summary>
        static IEnumerator Brightness(int n, float[] into)
        {
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                var px = tex.GetPixels32();
                for (int k = 1; k <= n; k++)
                {
                    var cam = Split.CamOf(k);
                    if (!cam) { into[k] = -1f; continue; }
                    var r = cam.rect;
                    int x0 = (int)(r.x * tex.width), x1 = (int)((r.xMax) * tex.width), y0 = (int)(r.y * tex.height), y1 = (int)((r.yMax) * tex.height);
                    double sum = 0; int cnt = 0;
                    // Samples every fourth pixel in each direction to keep the cost down.
                    for (int y = y0; y < y1; y += 4)
                        for (int x = x0; x < x1; x += 4)
                        { var c = px[y * tex.width + x]; sum += 0.299 * c.r + 0.587 * c.g + 0.114 * c.b; cnt++; }
                    into[k] = cnt > 0 ? (float)(sum / cnt) : -1f;
                }
            }
            finally { Destroy(tex); }
        }

        /// <summary>
        /// Calls the private EquipSlot with None for each seat holding an item, under that seat's
        /// context. The context is reset to player 1 afterwards, even if the call throws.
        /// </summary>
        static void EmptyHands(Character[] cs, int n)
        {
            var equip = AccessTools.Method(typeof(CharacterItems), "EquipSlot");
            for (int k = 1; k <= n; k++) if (cs[k].data.currentItem)
            {
                Ctx.Enter(k);
                try { equip.Invoke(cs[k].refs.items, new object[] { Optionable<byte>.None }); }
                catch (Exception e) { Debug.Log($"[SplitScreen] climb test: could not empty player {k}'s hands: {e.InnerException?.Message ?? e.Message}"); }
                finally { Ctx.Enter(1); }
            }
        }

        /// <summary>
        /// Angle in degrees between seat k's camera and its character's look direction, or 0 if
        /// either is missing or the look direction is zero.
        /// </summary>
        static float CamOff(int k)
        {
            var cam = Split.CamOf(k); var ch = Split.CharOf(k);
            return cam && ch && ch.data.lookDirection != Vector3.zero ? Quaternion.Angle(cam.transform.rotation, Quaternion.LookRotation(ch.data.lookDirection)) : 0f;
        }
    }
}
