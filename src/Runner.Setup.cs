/*
 * Runs the split-screen setup and the scripted self-tests that check it. Each frame Update runs
 * controller pairing while a setup step is active and keeps the setup screen in step with it, then
 * lets Split tick; LateUpdate runs after that so hearing and per-view state see this frame's
 * movement. Pairing collects pads pressing South, offers a layout choice for two or three players
 * and hands the pads and orientation to Split.Request before clicking the solo button. The
 * coroutines below drive tests by queueing fake gamepad states into the Input System and measuring
 * view brightness, camera offset, shake counts and frame rate, reporting each result through a
 * note callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PeakSplitScreen;

// Everything about running the game with several controllers: choosing the
// controllers and the side of the screen.
public partial class Runner : MonoBehaviour
{
    /// <summary>
    /// Pads in join order, each at most once; index 0 is the pad that confirms with Start and picks
    /// the layout.
    /// </summary>
    private readonly List<Gamepad> joined = [];
    /// <summary>
    /// Starts true; the first pad's left sets it, right clears it.
    /// </summary>
    private bool vertical = true;
    /// <summary>
    /// Computed once, when the class is first used; true only if some command-line argument equals
    /// -splitscreen-autotest exactly.
    /// </summary>
    internal static readonly bool AutoTestWanted = Environment.GetCommandLineArgs().Any(a => a == "-splitscreen-autotest");

    /// <summary>
    /// One static list shared by all instances; each entry ties a sound instance to a position, a
    /// started flag and a seat number.
    /// </summary>
    internal static readonly List<(SFX_Instance sound, Vector3 pos, bool started, int seat)> Sounds = [];

    /// <summary>
    /// Harmony accessor for the private _targetPlayer field of a VenusFlyTrap, built once and
    /// reused for every read.
    /// </summary>
    private static readonly AccessTools.FieldRef<VenusFlyTrap, Character> trapVictimOf =
        AccessTools.FieldRefAccess<VenusFlyTrap, Character>("_targetPlayer");

    // Every time Peak shakes a camera, count it and how hard.
    internal static readonly Dictionary<PerlinShake, int> ShakeCount = [];
    internal static readonly Dictionary<PerlinShake, float> ShakeAmount = [];
    private static readonly Dictionary<string, int> shakeFrom = [];

    // Each player's camera shake, by player number.
    private static readonly PerlinShake[] seatShake = new PerlinShake[Split.MaxPlayers + 1];
    private static readonly Dictionary<InputControl, GamepadButton> buttonOf = [];
    /// <summary>
    /// Sized MaxPlayers + 1 so seat numbers index these arrays directly from 1; slot 0 is unused,
    /// as in seatShake.
    /// </summary>
    private static readonly Vector2[] wantStick = new Vector2[Split.MaxPlayers + 1];
    private static readonly InputControl[][] wantPress = new InputControl[Split.MaxPlayers + 1][];

    private static IEnumerator Hold(Gamepad pad, float seconds, Vector2 stick, GamepadButton? button = null)
    {
        // Real time is used so the hold lasts the same whatever Time.timeScale is; a fresh state
        // is queued every frame so the input stays held rather than tapped.
        var end = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < end)
        {
            var s = new GamepadState { leftStick = stick };
            if (button is { } b) s = s.WithButton(b);
            InputSystem.QueueStateEvent(pad, s);
            yield return null;
        }
        // A neutral state releases stick and button, and the half-second wait lets the game see
        // the release before the next step.
        InputSystem.QueueStateEvent(pad, new GamepadState());
        yield return new WaitForSeconds(0.5f);
    }

    // The climbers after the first pass out on a wall and fall off; player 1
    // then carries player 2 away. Player 1's view must stay bright and still.
    private IEnumerator PassOutAndCarry(List<Gamepad> pads, int n, Action<string, bool, string> note, string dir, Character[] cs, InputControl[] climb)
    {
        // Reads player 1's shake count, or 0 when seat 1 has no shake object or it never shook;
        // only differences between two readings are used.
        int Shakes() => seatShake[1] && ShakeCount.TryGetValue(seatShake[1], out var count) ? count : 0;

        // With no climbable wall near player 1 the whole check ends without a note; spots and
        // faces hold one entry per player at index pl - 1.
        if (!FindClimbWall(cs[1].Center, n, out var spots, out var faces, out _)) yield break;
        EmptyHands(cs, n);
        for (var pl = 1; pl <= n; pl++)
        {
            // Full stamina, then a warp onto that player's wall spot sent to all clients.
            cs[pl].data.currentStamina = 1f;
            cs[pl].photonView.RPC("WarpPlayerRPC", RpcTarget.All, spots[pl - 1], false);
        }
        yield return new WaitForSeconds(1.2f);
        // Each player turns to the yaw of his wall facing with a pitch of 20 degrees.
        for (var pl = 1; pl <= n; pl++) cs[pl].data.lookValues = new Vector2(Yaw(faces[pl - 1]), 20f);
        yield return new WaitForSeconds(0.8f);
        // Only players 2 and up are told to push up with their climb control held.
        for (var pl = 2; pl <= n; pl++) Want(pl, Vector2.up, climb[pl]);
        yield return new WaitForSeconds(2f);

        var wasClimbing = new bool[n + 1];
        var light0 = new float[n + 1];
        // Baseline brightness of every view before anyone passes out.
        yield return Brightness(n, light0);
        for (var pl = 2; pl <= n; pl++)
        {
            wasClimbing[pl] = cs[pl].data.isClimbing;
            // The pass-out runs with the context switched to that player; finally switches back to
            // player 1 even if the call throws, so the rest of the test runs as player 1.
            Ctx.Enter(pl);
            try
            {
                cs[pl].PassOutInstantly();
            }
            finally
            {
                Ctx.Enter(1);
            }
        }
        WantAll(n, Vector2.zero);
        var darkest = Enumerable.Repeat(float.MaxValue, n + 1).ToArray();
        var light = new float[n + 1];
        // Four samples a quarter second apart, keeping each view's darkest value.
        for (var i = 0; i < 4; i++)
        {
            yield return new WaitForSeconds(0.25f);
            yield return Brightness(n, light);
            for (var pl = 1; pl <= n; pl++) darkest[pl] = Mathf.Min(darkest[pl], light[pl]);
        }
        // Example: player 1 at baseline 120 passes if its darkest stays above 72 (0.6 × 120);
        // player 2 at baseline 100 must fall below 40 (0.4 × 100).
        note("passing out darkens only the passed-out players' views",
            darkest[1] > light0[1] * 0.6f && Enumerable.Range(2, n - 1).All(k => darkest[k] < light0[k] * 0.4f),
            string.Join(", ", Enumerable.Range(1, n).Select(k => $"player {k}'s view {light0[k]:0} -> darkest {darkest[k]:0}")) + " (average brightness 0-255)");

        var before = Shakes();
        var off = 0f;
        var sum = 0f;
        var frames = 0;
        var fellOff = new bool[n + 1];
        // For 4 s the passed-out players' lastPassedOut is refreshed every frame so they stay out;
        // falling off counts if they left the wall on any frame, and camera offset is sampled only
        // after the first half second.
        for (var t = 0f; t < 4f; t += Time.deltaTime)
        {
            for (var pl = 2; pl <= n; pl++)
            {
                cs[pl].data.lastPassedOut = Time.time;
                fellOff[pl] |= !cs[pl].data.isClimbing;
            }
            if (t > 0.5f)
            {
                var o = CamOff(1);
                off = Mathf.Max(off, o);
                sum += o;
                frames++;
            }
            yield return null;
        }
        ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-climb-passout.png"));
        var after = Shakes();
        for (var pl = 2; pl <= n; pl++)
            note($"player {pl} passes out and falls off the wall", fellOff[pl] && !cs[pl].data.isClimbing,
                $"was climbing {wasClimbing[pl]}, fell off {fellOff[pl]}, passed out {cs[pl].data.fullyPassedOut}, now {(cs[pl].data.isClimbing ? "STILL ON THE WALL" : "off the wall")}");
        // Passes only with no new shake and a drift that never reached 2 degrees.
        note("player 1's camera stays still while the others are passed out", after - before == 0 && off < 2f,
            $"{after - before} shakes on player 1's camera in 4 s, camera off by up to {off:0.0} degrees (average {(frames > 0 ? sum / frames : 0f):0.00})");

        var p2 = cs[2];
        // Player 1 lands one facing-vector back from player 2's centre, against player 2's wall
        // facing, half a metre up.
        cs[1].photonView.RPC("WarpPlayerRPC", RpcTarget.All, p2.Center - faces[1] + Vector3.up * 0.5f, false);
        yield return new WaitForSeconds(1f);
        for (var pl = 2; pl <= n; pl++) cs[pl].data.lastPassedOut = Time.time;
        // StartCarry is called through Harmony reflection on player 1's carrying component, with
        // player 2 as the carried character.
        AccessTools.Method(typeof(CharacterCarrying), "StartCarry").Invoke(cs[1].refs.carriying, new object[] { p2 });
        before = Shakes();
        off = 0f;
        sum = 0f;
        frames = 0;
        var carried = false;
        for (var t = 0f; t < 4f; t += Time.deltaTime)
        {
            for (var pl = 2; pl <= n; pl++) cs[pl].data.lastPassedOut = Time.time;
            carried |= p2.data.isCarried && p2.data.carrier == cs[1];
            if (t > 0.6f)
            {
                var o = CamOff(1);
                off = Mathf.Max(off, o);
                sum += o;
                frames++;
            }
            // A 50 ms window: normally one frame falls in it, but a slow frame can skip it and no
            // screenshot is taken.
            if (t > 2f && t < 2.05f) ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-climb-carry.png"));
            yield return null;
        }
        after = Shakes();
        note("player 1 carries player 2 without shaking", carried && after - before == 0 && off < 2f,
            $"carrying {carried}, player 2 {(p2.data.isClimbing ? "STILL ON THE WALL" : "off the wall")}, {after - before} shakes on player 1's camera in 4 s, camera off by up to {off:0.0} degrees (average {(frames > 0 ? sum / frames : 0f):0.00})");

        var from = cs[1].Center;
        // Pulls player 1's stick back for 2.5 s; the walk passes only if he moved more than a
        // metre and still carries player 2.
        Want(1, Vector2.down);
        off = 0f;
        for (var t = 0f; t < 2.5f; t += Time.deltaTime)
        {
            for (var pl = 2; pl <= n; pl++) cs[pl].data.lastPassedOut = Time.time;
            off = Mathf.Max(off, t > 0.5f ? CamOff(1) : 0f);
            yield return null;
        }
        Want(1, Vector2.zero);
        note("player 1 walks carrying player 2", Vector3.Distance(from, cs[1].Center) > 1f && p2.data.isCarried,
            $"walked {Vector3.Distance(from, cs[1].Center):0.0} m, still carrying {p2.data.isCarried}, camera off by up to {off:0.0} degrees");
        // Drops only if still carrying someone; after this lastPassedOut is no longer refreshed,
        // and the 4.5 s wait gives everyone time to wake.
        if (cs[1].data.carriedPlayer)
            AccessTools.Method(typeof(CharacterCarrying), "Drop").Invoke(cs[1].refs.carriying, new object[] { cs[1].data.carriedPlayer });
        yield return new WaitForSeconds(4.5f);
        note("everyone wakes up again", Enumerable.Range(1, n).All(k => !cs[k].data.passedOut && !cs[k].data.fullyPassedOut),
            string.Join(", ", Enumerable.Range(1, n).Select(k => $"player {k} {(cs[k].data.fullyPassedOut ? "passed out" : "up")}")));
        yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// Sorts every Item by distance to the character and takes the nearest one lying on the ground
    /// that is not a backpack, or null.
    /// </summary>
    private static Item NearestGroundItem(Character c) =>
        Object.FindObjectsByType<Item>(FindObjectsSortMode.None).OrderBy(i => Vector3.Distance(i.transform.position, c.Center))
            .FirstOrDefault(i => i.itemState == ItemState.Ground && i is not Backpack);

    // Opens the backpack wheel and returns the stick direction that points at
    // its second slot.
    private static Vector2 OpenWheelAimingAtSlot1(BackpackReference bag, Character wearer)
    {
        GUIManager.instance.OpenBackpackWheel(bag, 4, wearer.player.backpackSlot.backpackType);
        // The second slice's up vector, cut to x and y and normalised, is the stick direction
        // pointing at it.
        var v = GUIManager.instance.backpackWheel.slices[1].GetUpVector();
        return new Vector2(v.x, v.y).normalized;
    }

    /// <summary>
    /// Like Hold, but the button is always pressed and the stick takes aim's value each frame, so
    /// aim can change while held.
    /// </summary>
    private static IEnumerator HoldAim(Gamepad pad, float seconds, GamepadButton button)
    {
        var end = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < end)
        {
            InputSystem.QueueStateEvent(pad, new GamepadState { leftStick = aim }.WithButton(button));
            yield return null;
        }
        InputSystem.QueueStateEvent(pad, new GamepadState());
        yield return new WaitForSeconds(0.5f);
    }

    // A clear patch of floor beside a climber, one metre up, for something to
    // be set down on.
    private static Vector3 FloorBeside(Character c)
    {
        // Look direction flattened onto the ground; looking straight up or down gives zero, so
        // world forward is used instead.
        var forward = Vector3.ProjectOnPlane(c.data.lookDirection, Vector3.up).normalized;
        if (forward == Vector3.zero) forward = Vector3.forward;
        var footY = c.Center.y - 1f;
        // Tries eight directions 45 degrees apart, 1.5 m out; a point passes if a ray from a metre
        // above it hits within 4 m, within 0.8 m of foot height, with a clear line from the
        // centre. Example: centre y 10 gives foot 9, so a hit at 9.5 passes and one at 8.1 fails.
        for (var i = 0; i < 8; i++)
        {
            var point = c.Center + Quaternion.Euler(0, i * 45f, 0) * forward * 1.5f;
            if (Physics.Raycast(point + Vector3.up, Vector3.down, out var down, 4f) && Mathf.Abs(down.point.y - footY) < 0.8f &&
                !Physics.Linecast(c.Center, point)) return down.point + Vector3.up;
        }
        // No direction passed, so the point straight ahead is used unchecked.
        return c.Center + forward * 1.5f;
    }

    // Anything lying around that is not being carried.
    private static int GroundItems() =>
        Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Count(i => i.itemState == ItemState.Ground);

    // Like Hold, but records for each player the strongest movement his
    // character was given while the stick was held.
    private static IEnumerator HoldAndRead(Gamepad pad, float seconds, Vector2 stick, int n, float[] got)
    {
        var end = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < end)
        {
            InputSystem.QueueStateEvent(pad, new GamepadState { leftStick = stick });
            yield return null;
            // Read after the yield so the queued state has been processed; seats without a
            // character are skipped.
            for (var pl = 1; pl <= n; pl++)
            {
                var c = Split.CharOf(pl);
                if (c) got[pl] = Mathf.Max(got[pl], c.input.movementInput.magnitude);
            }
        }
        InputSystem.QueueStateEvent(pad, new GamepadState());
        yield return new WaitForSeconds(0.5f);
    }

    // Frames and the worst frame over a span, counting every frame.
    private static IEnumerator MeasureFps(float seconds)
    {
        // Average is frames over elapsed real time, 900 frames in 15 s giving 60 fps; the worst
        // unscaled delta is stored in milliseconds.
        var frames = 0;
        var worst = 0f;
        var start = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - start < seconds)
        {
            yield return null;
            frames++;
            worst = Mathf.Max(worst, Time.unscaledDeltaTime);
        }
        fpsAvg = frames / (Time.realtimeSinceStartup - start);
        fpsWorstMs = worst * 1000f;
    }

    // Solo, the airport, the kiosk, the island: then the frame rate alone is
    // measured and the game quits.
    internal IEnumerator AutoTestSolo(Button soloButton)
    {
        yield return new WaitForSeconds(3f);
        // Clicks solo, waits for a local character, then starts the game from the kiosk and waits
        // for the scene name to change and a character to exist again.
        soloButton.onClick.Invoke();
        while (!Character.localCharacter) yield return null;
        yield return new WaitForSeconds(5f);

        var kiosk = FindAnyObjectByType<AirportCheckInKiosk>();
        var airport = SceneManager.GetActiveScene().name;
        kiosk.StartGame(0);
        while (SceneManager.GetActiveScene().name == airport) yield return null;
        while (!Character.localCharacter) yield return null;
        yield return new WaitForSeconds(10f);

        yield return MeasureFps(15f); // the island is loaded by now
        // Doubled braces give literal JSON braces; the report file is overwritten with this single
        // step before quitting.
        var line = $"{{\"step\":\"island frame rate alone\",\"passed\":true,\"detail\":\"one player: average {fpsAvg:0.0} fps, slowest frame {fpsWorstMs:0} ms over 15 s\"}}";
        Debug.Log("[SplitScreen] test " + line);
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "splitscreen-test.json"),
            "{\"version\":1,\"steps\":[" + line + "]}");
        Application.Quit();
    }

    /// <summary>
    /// First attached bug whose key object still exists and whose value is this character; null
    /// when there is none.
    /// </summary>
    internal static Bugfix TickOn(Character c) => Bugfix.AllAttachedBugs.Where(kv => kv.Key && kv.Value == c).Select(kv => kv.Key).FirstOrDefault();

    /// <summary>
    /// Text dump of the hierarchy below t, two spaces per level, stopping past depth 4;
    /// RectTransforms add anchored position, size and screen x and y ranges from their world
    /// corners, plus the sprite name and component types other than RectTransform and
    /// CanvasRenderer.
    /// </summary>
    internal static string ChildTree(Transform t, int depth) => depth > 4 ? "" : string.Concat(t.Cast<Transform>().Select(c =>
    {
        var rt = c as RectTransform;
        var img = c.GetComponent<Image>();
        var corners = new Vector3[4];
        rt?.GetWorldCorners(corners);
        return $"\n{new string(' ', depth * 2)}{c.name} active {c.gameObject.activeSelf} pos {(rt ? rt.anchoredPosition.ToString() : "")} size {(rt ? rt.rect.size.ToString() : "")} screen x {(rt ? corners[0].x.ToString("0") + "-" + corners[2].x.ToString("0") + " y " + corners[0].y.ToString("0") + "-" + corners[2].y.ToString("0") : "")} {(img && img.sprite ? "sprite " + img.sprite.name : "")} [{string.Join(",", c.GetComponents<Component>().Select(x => x.GetType().Name).Where(x => x != "RectTransform" && x != "CanvasRenderer"))}]" + ChildTree(c, depth + 1);
    }));

    private void Update()
    {
        // Pairing waits two frames past beganFrame so the press that opened or advanced a step is
        // not read again.
        if (step != default && Time.frameCount > beganFrame + 1) Pairing();
        // Screen page 1 is joining and page 2 the layout choice.
        if (step == default) SetupScreen.Hide();
        else SetupScreen.Show(step == Step.Join ? 1 : 2, joined, vertical);

        // Split ticks every frame, whether or not setup is open.
        Split.Tick();
    }

    // Redraw what every body's camera sees, after anything that can change it.
    private void LateUpdate()
    {
        Split.Hearing();
        PerView.Tick();
    }

    private void Pairing()
    {
        // Escape on the keyboard or East on any pad cancels setup at once.
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            Close();
            return;
        }
        foreach (var gamepad in Gamepad.all)
            if (gamepad.buttonEast.wasPressedThisFrame)
            {
                Close();
                return;
            }
        switch (step)
        {
            case Step.Join:
                // South joins a new pad while there is room; Start on the first pad continues once
                // two have joined, and reaching MaxPlayers continues at once.
                foreach (var gamepad in Gamepad.all)
                    if (gamepad.buttonSouth.wasPressedThisFrame && !joined.Contains(gamepad) && joined.Count < Split.MaxPlayers)
                    {
                        joined.Add(gamepad);
                        RealPads.Claim(gamepad);
                    }
                if (joined.Count >= 2 && (joined[0].startButton.wasPressedThisFrame || joined.Count == Split.MaxPlayers)) Continue();
                break;
            case Step.Layout:
                // Only the first pad chooses the layout, by d-pad or stick.
                var first = joined[0];
                if (first.dpad.left.wasPressedThisFrame || first.leftStick.left.wasPressedThisFrame) vertical = true;
                if (first.dpad.right.wasPressedThisFrame || first.leftStick.right.wasPressedThisFrame) vertical = false;
                if (first.buttonSouth.wasPressedThisFrame && Time.frameCount > beganFrame + 1) Launch();
                break;
        }
    }

    private void Continue()
    {
        // Only two or three players get a layout step, which restarts the frame guard; any other
        // count launches with the current vertical value.
        if (joined.Count is 2 or 3)
        {
            step = Step.Layout;
            beganFrame = Time.frameCount;
        }
        else
        {
            Launch();
        }
    }

    private void Launch()
    {
        Close();
        // Split receives a copy of the joined list, so later changes to joined do not reach it.
        Split.Request(joined.ToList(), vertical);
        solo.onClick.Invoke();
    }

    internal static Rect ScreenRect(RectTransform rt)
    {
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        // Corner 0 is bottom-left and corner 2 top-right, so their difference gives width and
        // height.
        return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
    }

    private void OnGUI()
    {
        var hint = Split.RepairText;
        if (hint is null) return;
        // Text scales with screen height but never below 16: a 1080-pixel screen gives 36. The box
        // is 60% wide, centred, 8% down and 3.2 text lines tall.
        var size = Mathf.Max(16, Screen.height / 30);
        // Created lazily because GUI.skin is only available inside OnGUI.
        style ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
        style.fontSize = size;
        var box = new Rect(Screen.width * 0.2f, Screen.height * 0.08f, Screen.width * 0.6f, size * 3.2f);
        GUI.color = new Color(0, 0, 0, 0.8f);
        GUI.DrawTexture(box, Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(box, "CONTROLLERS\n" + hint, style);
    }

    // The backpack whose filled slots are counted: a wearer's bag (AutoTest keeps one across its
    // put-in and take-out checks) or a held one.
    private struct BagLocals
    {
        public BackpackReference bag;
    }

    private struct HeldBagLocals
    {
        public BackpackReference bag;
    }

    /// <summary>
    /// Counts slots that are neither null nor empty; the overload below does the same for a held
    /// bag.
    /// </summary>
    private static int FilledSlots(ref BagLocals pack) => pack.bag.GetData().itemSlots.Count(s => s != null && !s.IsEmpty());

    private static int FilledSlots(ref HeldBagLocals pack) => pack.bag.GetData().itemSlots.Count(x => x != null && !x.IsEmpty());
}
