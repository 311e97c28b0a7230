/*
 * Drives an automated split-screen test run as a coroutine. It keeps the game updating without
 * window focus, adds virtual gamepads, requests a split for them and presses the solo button.
 * Command-line flags then pick a scenario: menu, setup, HUD, hazard, climb, fog or boarding-pass
 * modes each do their part and quit. Otherwise the default run checks steering, cameras, pointing,
 * HUD layout, throwing and reconnecting, then, unless -airport-only is given, travels to the
 * island for frame rate, walking, backpacks, status bars and binoculars. Steps are collected as
 * JSON objects and written to splitscreen-test.json in persistentDataPath, next to the
 * screenshots. Each call made on behalf of a seat is wrapped in Ctx.Enter(seat), and a finally
 * block puts back Ctx.Enter(1).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PeakSplitScreen
{
    public partial class Runner : MonoBehaviour
    {
        /// <summary>
        /// soloButton is the button invoked once the split has been requested, so the game starts
        /// with the virtual pads already handed over. Each path through the coroutine ends with
        /// Application.Quit. The menu-shot path writes no report, and the setup-shot path writes
        /// its own single-step report.
        /// </summary>
        internal IEnumerator AutoTest(Button soloButton)
        {
            // Holds finished JSON objects, one per Note call, in the order the steps ran;
            // WriteReport joins them with commas.
            var report = new List<string>();
            var dir = Application.persistentDataPath;

            // Matches whole arguments exactly and with case, so a flag only counts when it appears
            // as its own argument.
            bool HasArg(string name) => Environment.GetCommandLineArgs().Contains(name);
            // The JSON is assembled by hand, so every entry in report must already be a
            // complete JSON object. An empty list gives "steps":[]. The file is overwritten on
            // each call.
            void WriteReport() => File.WriteAllText(Path.Combine(dir, "splitscreen-test.json"), "{\"version\":1,\"steps\":[" + string.Join(",", report) + "]}");
            // Records one step as a complete JSON object, in the same shape as the -setup-shot
            // report, and logs it as AutoTestSolo does. passed is a lowercase JSON boolean; only
            // backslashes and double quotes are escaped in the texts.
            void Note(string name, bool passed, string detail)
            {
                // A null text is written as an empty string rather than failing.
                string Json(string text) => (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                var line = "{\"step\":\"" + Json(name) + "\",\"passed\":" + (passed ? "true" : "false") + ",\"detail\":\"" + Json(detail) + "\"}";
                Debug.Log("[SplitScreen] test " + line);
                report.Add(line);
            }
            // Writes the report before quitting, so steps noted so far reach disk even if a
            // scenario skipped its checks.
            void Finish()
            {
                WriteReport();
                Debug.Log("[SplitScreen] test finished, quitting");
                Application.Quit();
            }

            // With runInBackground and IgnoreFocus, frames keep running and device input is still
            // processed while the window is unfocused, which the queued virtual-pad events rely
            // on.
            Application.runInBackground = true;
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            RealPads.Watch();
            // A fixed 3 s settle time before any scenario starts.
            yield return new WaitForSeconds(3f);

            // Menu screenshot mode: 12 s after start the menu is captured, then 2 s pass before
            // quitting so the capture, written at the end of a frame, has time to land.
            if (HasArg("-menu-shot"))
            {
                yield return new WaitForSeconds(9f);
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-menu.png"));
                yield return new WaitForSeconds(2f);
                Application.Quit();
                yield break;
            }

            // The probe flag is kept because the HUD is probed again after the camera step of the
            // default run.
            var probe = HasArg("-ui-probe");
            if (probe) UiProbe.Menu();

            // Setup screen mode: drives the join and layout screens with virtual pads and writes a
            // one-step report of its own.
            if (HasArg("-setup-shot"))
            {
                // The player count is clamped, so -players 1 gives 2 and anything above
                // Split.MaxPlayers gives Split.MaxPlayers.
                var setupPlayers = Mathf.Clamp(ArgInt("-players", 2), 2, Split.MaxPlayers);
                // Unlike the main path, this list has no placeholder at index 0, so setupPads[0]
                // is the first pad to join.
                var setupPads = Enumerable.Range(1, setupPlayers).Select(i => InputSystem.AddDevice<Gamepad>("SplitTestPad" + i)).ToList();
                yield return new WaitForSeconds(6f);
                BeginSetup(soloButton);
                yield return new WaitForSeconds(0.5f);
                // Each pad presses South in turn; since each Hold is yielded, the presses come one
                // after another, never together.
                foreach (var pad in setupPads)
                {
                    yield return Hold(pad, 0.2f, Vector2.zero, GamepadButton.South);
                }
                yield return new WaitForSeconds(0.4f);
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-setup-join.png"));
                yield return new WaitForSeconds(1f);
                // Start is only sent by the first pad when fewer than Split.MaxPlayers pads have
                // joined.
                if (setupPlayers < Split.MaxPlayers)
                {
                    yield return Hold(setupPads[0], 0.2f, Vector2.zero, GamepadButton.Start);
                }
                yield return new WaitForSeconds(0.6f);
                // Reads the Runner's own step and vertical fields after the screen has had 0.6 s
                // to advance.
                var layoutShown = step == Step.Layout;
                var startsVertical = vertical;
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-setup-layout.png"));
                yield return new WaitForSeconds(1f);
                var switched = false;
                if (layoutShown)
                {
                    // Pushing the stick right should flip the layout; switched is true only if
                    // vertical is false afterwards.
                    yield return Hold(setupPads[0], 0.2f, Vector2.right, null);
                    yield return new WaitForSeconds(0.4f);
                    switched = !vertical;
                    ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-setup-layout-other.png"));
                    yield return new WaitForSeconds(1f);
                    yield return Hold(setupPads[0], 0.2f, Vector2.zero, GamepadButton.East);
                    yield return new WaitForSeconds(1f);
                }
                // The layout step is expected only for 3 or fewer players.
                var layoutWanted = setupPlayers <= 3;
                // Passes when the layout step appears exactly when wanted and, if it appears,
                // started side by side and switched. For example, 2 players with the step shown,
                // starting vertical and switched passes, while 2 players with the step shown but
                // starting horizontal fails.
                var passed = !(layoutShown != layoutWanted || layoutShown && !(startsVertical && switched));
                // Braces are doubled for string.Format. Only "passed" is lowercased; the booleans
                // inside the detail are printed by Format as True or False.
                File.WriteAllText(Path.Combine(dir, "splitscreen-test.json"), "{\"version\":1,\"steps\":[" + string.Format("{{\"step\":\"setup screen with {0} players asks for the layout\",\"passed\":{1},\"detail\":\"layout step shown {2} (wanted {3}), starts on side by side {4}, stick right picks the other {5}\"}}]}}", setupPlayers, passed ? "true" : "false", layoutShown, layoutWanted, startsVertical, switched));
                Application.Quit();
                yield break;
            }

            // Main path: the same clamping as the setup mode.
            var players = Mathf.Clamp(ArgInt("-players", 2), 2, Split.MaxPlayers);
            // Index 0 is a null placeholder so that pads[k] is seat k's pad; seats are numbered
            // from 1 throughout the rest of the run.
            var pads = new List<Gamepad> { null };
            for (var i = 1; i <= players; i++) pads.Add(InputSystem.AddDevice<Gamepad>("SplitTestPad" + i));
            solo = soloButton;
            // The null placeholder is skipped when handing pads to Split; the flag passed is false
            // only when -horizontal is given.
            Split.Request(pads.Skip(1).ToList(), !HasArg("-horizontal"));
            solo.onClick.Invoke();
            var started = Time.realtimeSinceStartup;
            // Waits on real time, so the wait is unaffected by time scale, for at most 150 s. On
            // timeout it falls through and the spawn step records the failure.
            while ((!Split.Active || !Split.AllSpawned || !Split.ViewsReady) && Time.realtimeSinceStartup - started < 150f)
            {
                yield return null;
            }
            // The spawn step checks AllSpawned and ViewsReady only, not Active.
            Note("spawn", Split.AllSpawned && Split.ViewsReady, string.Format("{0} players: {1}, views ready {2}, after {3:0.0} s", players, Split.SpawnReport(), Split.ViewsReady, Time.realtimeSinceStartup - started));
            yield return new WaitForSeconds(5f);

            // The HUD bar test runs only when both flags are given. chars is indexed by seat, with
            // index 0 left null.
            if (HasArg("-hud-test") && HasArg("-airport-only"))
            {
                var chars = new Character[players + 1];
                for (var i = 1; i <= players; i++) chars[i] = Split.CharOf(i);
                // Scenario coroutines only run when everyone spawned; otherwise the report holds
                // just the spawn step.
                if (Split.AllSpawned)
                {
                    yield return HudBars(players, Note, dir, chars);
                }
                Finish();
                yield break;
            }

            if (HasArg("-hazard-test"))
            {
                if (Split.AllSpawned)
                {
                    yield return HazardTest(pads, players, Note, dir);
                }
                Finish();
                yield break;
            }

            if (HasArg("-climb-test"))
            {
                if (Split.AllSpawned)
                {
                    yield return ClimbTest(pads, players, Note, dir);
                }
                Finish();
                yield break;
            }

            // Fog mode: starts the game at the check-in kiosk, then waits in three stages: scene
            // change (120 s), split ready (180 s), every character present (40 s).
            if (HasArg("-fog-shot"))
            {
                var kiosk = Object.FindAnyObjectByType<AirportCheckInKiosk>();
                if (kiosk != null)
                {
                    var airportScene = SceneManager.GetActiveScene().name;
                    kiosk.StartGame(0);
                    var fogSince = Time.realtimeSinceStartup;
                    // The scene counts as left once the active scene's name differs from the
                    // airport's.
                    while (SceneManager.GetActiveScene().name == airportScene && Time.realtimeSinceStartup - fogSince < 120f)
                    {
                        yield return null;
                    }
                    fogSince = Time.realtimeSinceStartup;
                    while ((!Split.Active || !Split.AllSpawned || !Split.ViewsReady) && Time.realtimeSinceStartup - fogSince < 180f)
                    {
                        yield return null;
                    }
                    fogSince = Time.realtimeSinceStartup;
                    // Uses Unity's bool conversion on characters, so a destroyed character counts
                    // as missing.
                    while (Enumerable.Range(1, players).Any(k => !Split.CharOf(k)) && Time.realtimeSinceStartup - fogSince < 40f)
                    {
                        yield return null;
                    }
                    yield return new WaitForSeconds(4f);
                    // PerView.DebugFog is set to the player count just before the capture.
                    PerView.DebugFog = players;
                    ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-fog.png"));
                    yield return new WaitForSeconds(1.5f);
                }
                // The step passes whenever a kiosk was found; the actual fog results go to the
                // log.
                Note("fog check", kiosk is not null, kiosk is null ? "no check-in kiosk" : "island reached; see the fog check lines in the log");
                WriteReport();
                Application.Quit();
                yield break;
            }

            // Boarding pass mode: opens the pass through reflection on MenuWindow.Open, which
            // takes no arguments, then checks it is centred.
            if (HasArg("-pass-shot"))
            {
                var pass = GUIManager.instance.boardingPass;
                AccessTools.Method(typeof(MenuWindow), "Open").Invoke(pass, null);
                yield return new WaitForSeconds(1.5f);
                var corners = new Vector3[4];
                // Takes the first descendant, inactive ones included, whose name contains "paper"
                // in any case; otherwise it uses the pass's own RectTransform.
                var paper = pass.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(rt => rt.name.IndexOf("paper", StringComparison.OrdinalIgnoreCase) >= 0) ?? pass.GetComponent<RectTransform>();
                paper.GetWorldCorners(corners);
                // World corners 0 and 2 are bottom-left and top-right, and their x values are
                // compared with Screen.width as pixels.
                var middle = (corners[0].x + corners[2].x) / 2f;
                // The middle must lie within 2% of the screen width of the centre, and both edges
                // within 1 px of the screen. On a 1920 px screen the middle must fall between
                // 921.6 and 998.4.
                Note("boarding pass centred", Mathf.Abs(middle - Screen.width / 2f) < Screen.width * 0.02f && corners[0].x >= -1f && corners[2].x <= Screen.width + 1, string.Format("boarding pass from x {0:0} to {1:0}, middle {2:0} (screen middle {3})", corners[0].x, corners[2].x, middle, Screen.width / 2));
                // Logs the layout and components of every descendant, and below that the parent
                // chain, for diagnosing a failed centring.
                foreach (var part in pass.GetComponentsInChildren<RectTransform>(true).Where(rt => rt != pass.transform))
                {
                    part.GetWorldCorners(corners);
                    Debug.Log(string.Format("[SplitScreen] pass part {0}/{1}: anchors {2}-{3} pos {4} size {5} scale {6:0.##} x {7:0}-{8:0} components {9}", part.parent.name, part.name, part.anchorMin, part.anchorMax, part.anchoredPosition, part.sizeDelta, part.localScale.x, corners[0].x, corners[2].x, string.Join(",", part.GetComponents<Component>().Select(c => c.GetType().Name))));
                }
                Debug.Log("[SplitScreen] pass parents: " + string.Join(" / ", pass.GetComponentsInParent<Transform>(true).Select(t => t.name)));
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-pass.png"));
                yield return new WaitForSeconds(1.5f);
                WriteReport();
                Application.Quit();
                yield break;
            }

            // Indexed by seat: seat 1 pushes up, 2 down, 3 left, 4 right; index 0 is unused.
            var directions = new[] { Vector2.zero, Vector2.up, Vector2.down, Vector2.left, Vector2.right };
            if (Split.AllSpawned)
            {
                // Seat 1 walks forward for 2.5 s before the per-seat checks begin.
                yield return Hold(pads[1], 2.5f, Vector2.up, null);
                for (var k = 1; k <= players; k++)
                {
                    var got = new float[players + 1];
                    // HoldAndRead fills got by seat while pad k holds its own direction.
                    yield return HoldAndRead(pads[k], 1.5f, directions[k], players, got);
                    // Seat k's reading must exceed 0.5 and every other seat's must stay below it.
                    // With 3 players and k = 2, readings 0.1, 0.9, 0.0 pass, but 0.6, 0.9, 0.0
                    // fail.
                    var only = got[k] > 0.5f && Enumerable.Range(1, players).Where(other => other != k).All(other => got[other] < 0.5f);
                    Note(string.Format("player {0} controller steers only player {1}", k, k), only, string.Join(", ", Enumerable.Range(1, players).Select(other => string.Format("player {0}: {1:0.00}", other, got[other]))));
                }
            }

            Note("split cameras", Split.ViewsReady, Split.CameraReport());
            if (probe) UiProbe.Hud();
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test.png"));
            yield return new WaitForSeconds(2f);

            // For 1.5 s every pad's right stick is re-queued at full right each frame, so all
            // views turn at once.
            var lookUntil = Time.realtimeSinceStartup + 1.5f;
            var hudShot = false;
            while (Time.realtimeSinceStartup < lookUntil)
            {
                for (var s = 1; s <= players; s++)
                {
                    InputSystem.QueueStateEvent(pads[s], new GamepadState { rightStick = new Vector2(1f, 0f) });
                }
                // The HUD shot is taken once, when less than 0.7 s remains, so after roughly 0.8 s
                // of turning.
                if (!hudShot && lookUntil - Time.realtimeSinceStartup < 0.7f)
                {
                    ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-hud.png"));
                    hudShot = true;
                }
                yield return null;
            }
            // A default state releases the sticks so later steps start with them centred.
            for (var s = 1; s <= players; s++)
            {
                InputSystem.QueueStateEvent(pads[s], default(GamepadState));
            }
            yield return new WaitForSeconds(1f);

            // Stops early if a character despawns.
            for (var seat = 1; seat <= players && Split.AllSpawned; seat++)
            {
                // Removes existing pings so the one found after the click is the new one.
                foreach (var ping in Object.FindObjectsByType<PointPing>(FindObjectsSortMode.None)) Object.Destroy(ping.gameObject);
                yield return new WaitForSeconds(0.3f);
                yield return Hold(pads[seat], 0.2f, Vector2.zero, GamepadButton.RightStick);
                yield return new WaitForSeconds(0.3f);
                var point = Object.FindObjectsByType<PointPing>(FindObjectsSortMode.None).FirstOrDefault();
                var cam = Split.CamOf(seat);
                // A missing ping or camera is noted as a failure and the next seat is tried.
                if (point == null || cam == null)
                {
                    Note(string.Format("player {0} points at the middle of their view", seat), false, point == null ? "no point appeared (nothing solid in the middle of the view?)" : "no camera");
                    continue;
                }
                var onView = cam.WorldToViewportPoint(point.transform.position);
                if (seat == 1)
                {
                    ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-point.png"));
                }
                // The ping must be in front of the camera (z > 0) and within 0.06 across and 0.08
                // up or down of the view centre. A ping at 0.53, 0.46 passes; one at 0.58, 0.50
                // fails.
                Note(string.Format("player {0} points at the middle of their view", seat), onView.z > 0f && Mathf.Abs(onView.x - 0.5f) < 0.06f && Mathf.Abs(onView.y - 0.5f) < 0.08f, string.Format("the point is at {0:0.00}, {1:0.00} of player {2}'s view (middle is 0.50, 0.50)", onView.x, onView.y, seat));
                yield return new WaitForSeconds(0.7f);
            }

            // Only the two-player side-by-side layout is checked; GUIManager.instance is taken as
            // player 1's HUD, as the detail text says.
            if (Split.Count == 2 && !HasArg("-horizontal"))
            {
                var gui = GUIManager.instance;
                var barR = ScreenRect(gui.bar.GetComponent<RectTransform>());
                var slots = ScreenRect(gui.items[0].transform.parent as RectTransform);
                Note("vertical split HUD: stamina bar and item slots apart", !barR.Overlaps(slots), string.Format("bar {0:0}-{1:0} x {2:0}-{3:0}, slots {4:0}-{5:0} x {6:0}-{7:0} (screen pixels, player 1's half)", barR.xMin, barR.xMax, barR.yMin, barR.yMax, slots.xMin, slots.xMax, slots.yMin, slots.yMax));
                // Collects enabled texts with visible text under the grandparent of the first item
                // slot.
                var itemNames = gui.items[0].transform.parent.parent.GetComponentsInChildren<TMP_Text>().Where(t => t.enabled && !string.IsNullOrWhiteSpace(t.text)).ToList();
                var underBar = itemNames.Where(t => ScreenRect((RectTransform)t.transform).Overlaps(barR)).Select(t => t.text).ToList();
                Note("vertical split HUD: item names clear of the stamina bar", underBar.Count == 0, underBar.Count != 0 ? "under the bar: " + string.Join(", ", underBar) : string.Format("{0} item names checked", itemNames.Count));
                // Player 2's HUD is the GUIManager whose owner is seat 2; the bars count as level
                // when their bottoms differ by under 2 px.
                var otherGui = Object.FindObjectsByType<GUIManager>(FindObjectsSortMode.None).FirstOrDefault(g => Owners.Of(g) == 2);
                var otherBar = otherGui != null ? ScreenRect(otherGui.bar.GetComponent<RectTransform>()) : default(Rect);
                Note("vertical split HUD: both stamina bars level", otherGui != null && Mathf.Abs(otherBar.yMin - barR.yMin) < 2f, otherGui == null ? "player 2's HUD not found" : string.Format("player 1's bar at y {0:0}-{1:0}, player 2's at y {2:0}-{3:0}", barR.yMin, barR.yMax, otherBar.yMin, otherBar.yMax));
            }

            // Plays player 2's injury effect at full strength and captures it, if that HUD and
            // effect exist.
            var hurtGui = Object.FindObjectsByType<GUIManager>(FindObjectsSortMode.None).FirstOrDefault(g => Owners.Of(g) == 2);
            if (hurtGui != null && hurtGui.injurySVFX != null)
            {
                hurtGui.injurySVFX.Play(1f, false);
                yield return new WaitForSeconds(0.15f);
                PerView.DebugCameras = 4;
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-hurtfx.png"));
                yield return new WaitForSeconds(1.5f);
            }

            if (Split.AllSpawned)
            {
                // Zeroes the per-seat sound counters so the sound check below only counts sounds
                // from the item tests.
                Array.Clear(Extras.SoundsBySeat, 0, Extras.SoundsBySeat.Length);
                for (var seat = 1; seat <= players; seat++)
                {
                    var thrower = Split.CharOf(seat);
                    var ground = NearestGroundItem(thrower);
                    if (ground == null)
                    {
                        Note(string.Format("player {0} throws", seat), false, "no item found");
                        continue;
                    }
                    var groundName = ground.name;
                    // The pickup is made as the thrower's seat.
                    Ctx.Enter(seat);
                    try { ground.Interact(thrower); }
                    finally { Ctx.Enter(1); }
                    yield return new WaitForSeconds(2f);
                    var held = thrower.data.currentItem;
                    if (held == null)
                    {
                        Note(string.Format("player {0} throws", seat), false, "could not pick up " + groundName);
                        continue;
                    }
                    var heldName = held.name;
                    // Ground items are counted before the throw to compare after.
                    var onGround = GroundItems();
                    var charge = 0f;
                    var throwUntil = Time.realtimeSinceStartup + 1.2f;
                    var dropSeen = false;
                    // The North hold runs as a separate coroutine while this loop samples the
                    // highest charge and whether drop was ever pressed.
                    StartCoroutine(Hold(pads[seat], 1.2f, Vector2.zero, GamepadButton.North));
                    while (Time.realtimeSinceStartup < throwUntil)
                    {
                        charge = Mathf.Max(charge, thrower.refs.items.throwChargeLevel);
                        dropSeen |= thrower.input.dropIsPressed;
                        yield return null;
                    }
                    yield return new WaitForSeconds(1.5f);
                    var onGroundAfter = GroundItems();
                    // Passes when the hand is empty and at least one more item lies on the ground,
                    // e.g. 5 -> 6.
                    Note(string.Format("player {0} throws", seat), thrower.data.currentItem == null && onGroundAfter >= onGround + 1, string.Format("picked up {0} and threw it: hand {1}, items on the ground {2} -> {3}, Y seen {4}, charge {5:0.00}, wheel open {6}", heldName, thrower.data.currentItem == null ? "empty" : "still full", onGround, onGroundAfter, dropSeen, charge, thrower.data.usingBackpackWheel || thrower.data.usingEmoteWheel));
                }
                var sounds = Extras.SoundsBySeat;
                // Every seat from 1 to players must have at least one sound counted.
                Note("sounds near every player", Enumerable.Range(1, players).All(k => sounds[k] > 0), "sounds played during the item tests: " + string.Join(", ", Enumerable.Range(1, players).Select(k => string.Format("player {0}: {1}", k, sounds[k]))));
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-items.png"));
                yield return new WaitForSeconds(2f);
            }

            // Reconnect check on the last seat: its pad is removed, so a repair prompt is expected
            // within 1 s.
            var rejoiner = Split.CharOf(players);
            if (rejoiner != null)
            {
                InputSystem.RemoveDevice(pads[players]);
                yield return new WaitForSeconds(1f);
                var promptShown = Split.RepairText != null;
                var newPad = InputSystem.AddDevice<Gamepad>("SplitTestPadAgain");
                // The new pad takes the old slot so that later steps drive this seat through it.
                pads[players] = newPad;
                yield return new WaitForSeconds(0.5f);
                yield return Hold(newPad, 0.2f, Vector2.zero, GamepadButton.South);
                yield return new WaitForSeconds(1f);
                var rejoinFrom = rejoiner.Center;
                yield return Hold(newPad, 2.5f, Vector2.left, null);
                var moved = Vector3.Distance(rejoinFrom, rejoiner.Center);
                // Passes when the prompt appeared, then went away after South, and the new pad
                // moved the character more than 0.5 m.
                Note(string.Format("player {0} reconnects", players), promptShown && Split.RepairText == null && moved > 0.5f, string.Format("prompt shown {0}, prompt gone {1}, new controller moved player {2} {3:0.00} m", promptShown, Split.RepairText == null, players, moved));
            }

            var checkIn = Object.FindAnyObjectByType<AirportCheckInKiosk>();
            // The island part runs unless -airport-only is given.
            if (checkIn != null && !HasArg("-airport-only"))
            {
                int errors;
                var airport = SceneManager.GetActiveScene().name;
                checkIn.StartGame(0);
                var since = Time.realtimeSinceStartup;
                while (SceneManager.GetActiveScene().name == airport && Time.realtimeSinceStartup - since < 120f)
                {
                    yield return null;
                }
                // If the 120 s wait timed out, this still holds the airport's name.
                var island = SceneManager.GetActiveScene().name;
                since = Time.realtimeSinceStartup;
                // Also waits for Character.localCharacter, for up to 180 s.
                while ((!Split.Active || !Split.AllSpawned || !Split.ViewsReady || !Character.localCharacter) && Time.realtimeSinceStartup - since < 180f)
                {
                    yield return null;
                }
                yield return new WaitForSeconds(8f);
                Note("island spawn", Split.AllSpawned && Split.ViewsReady, "scene " + island + ", " + Split.SpawnReport() + ", " + Split.CameraReport());
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-island.png"));
                yield return new WaitForSeconds(2f);

                errors = 0;
                // Counts errors and exceptions from here until the handler is removed below,
                // covering both frame-rate measurements and the walk.
                Application.LogCallback countErrors = (message, stackTrace, type) => { if (type == LogType.Error || type == LogType.Exception) errors++; };
                Application.logMessageReceived += countErrors;
                // MeasureFps leaves its results in the fpsAvg and fpsWorstMs fields; the step only
                // needs a nonzero average.
                yield return MeasureFps(15f);
                Note("island frame rate", fpsAvg > 0f, string.Format("{0} players: average {1:0.0} fps, slowest frame {2:0} ms over 15 s", players, fpsAvg, fpsWorstMs));
                // Measures again with only player 1's camera and turns the others back on straight
                // after.
                Split.ExtraCamerasEnabled(false);
                yield return MeasureFps(10f);
                Split.ExtraCamerasEnabled(true);
                Note("island frame rate with only player 1's camera", fpsAvg > 0f, string.Format("average {0:0.0} fps, slowest frame {1:0} ms over 10 s", fpsAvg, fpsWorstMs));

                if (Split.AllSpawned)
                {
                    var walkSince = Time.realtimeSinceStartup;
                    // Waits up to 40 s for every character to exist and stand on the ground.
                    while (Enumerable.Range(1, players).Any(k => !Split.CharOf(k) || !Split.CharOf(k).data.isGrounded) && Time.realtimeSinceStartup - walkSince < 40f)
                    {
                        yield return null;
                    }
                    var start = Enumerable.Range(1, players).Select(k => Split.CharOf(k).Center).ToArray();
                    // Seats 2 and up walk in their own coroutines while seat 1's hold is yielded,
                    // so all walk for the same 4 s; start is indexed by seat minus 1.
                    for (var i = 2; i <= players; i++) StartCoroutine(Hold(pads[i], 4f, Vector2.up, null));
                    yield return Hold(pads[1], 4f, Vector2.up, null);
                    yield return new WaitForSeconds(0.5f);
                    var walked = Enumerable.Range(1, players).Select(k => Vector3.Distance(start[k - 1], Split.CharOf(k).Center)).ToArray();
                    // Every character must have moved more than 1 m.
                    Note("island everyone moves", walked.All(m => m > 1f), "walking together for 4 s: " + string.Join(", ", walked.Select((m, i) => string.Format("player {0} {1:0.0} m", i + 1, m))));
                }
                yield return new WaitForSeconds(3f);
                Application.logMessageReceived -= countErrors;
                Note("island errors", errors == 0, string.Format("{0} errors logged during 25 s of {1}-player play on the island", errors, players));

                if (Split.AllSpawned)
                {
                    // The first backpack in the item database; without one the loop is skipped and
                    // the failure is noted after it.
                    var backpackItem = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values.FirstOrDefault(i => i is Backpack);
                    var pack = default(BagLocals);
                    for (var wearerSeat = 2; wearerSeat <= players && backpackItem != null; wearerSeat++)
                    {
                        var wearer = Split.CharOf(wearerSeat);
                        // The giver is the next seat round: with 3 players, wearer 2 gets giver 3
                        // and wearer 3 gets giver 1; with 2 players the giver is seat 1.
                        var giverSeat = wearerSeat % players + 1;
                        var giver = Split.CharOf(giverSeat);
                        var forward = Vector3.ProjectOnPlane(wearer.data.lookDirection, Vector3.up).normalized;
                        // Spawns the backpack 1 m ahead along the wearer's flat look direction and
                        // 0.3 m up.
                        var packObject = PhotonNetwork.InstantiateItemRoom(backpackItem.name, wearer.Center + forward + Vector3.up * 0.3f, Quaternion.identity, true);
                        yield return new WaitForSeconds(1.5f);
                        var backpack = packObject != null ? packObject.GetComponent<Backpack>() : null;
                        if (backpack == null)
                        {
                            Note(string.Format("player {0} wears a backpack", wearerSeat), false, "could not place a backpack");
                            continue;
                        }
                        // The West hold with stick down runs for 2 s alongside, and the pickup
                        // starts 0.25 s into it.
                        StartCoroutine(Hold(pads[wearerSeat], 2f, Vector2.down, GamepadButton.West));
                        yield return new WaitForSeconds(0.25f);
                        Ctx.Enter(wearerSeat);
                        try { backpack.Interact(wearer); }
                        finally { Ctx.Enter(1); }

                        var wheelLog = "";
                        // Five samples 0.35 s apart of the wheel state, logged only if the pack
                        // ends up not worn. The wait stays outside the try because an iterator
                        // cannot yield inside a try that has a catch.
                        for (var attempt = 0; attempt < 5; attempt++)
                        {
                            yield return new WaitForSeconds(0.35f);
                            Ctx.Enter(wearerSeat);
                            try
                            {
                                var wheel = GUIManager.instance.backpackWheel;
                                wheelLog += string.Format(" [open {0}, chosen {1}, stick {2}, interact held {3}, pack {4}]", wheel.gameObject.activeInHierarchy, !wheel.chosenSlice.IsSome ? "none" : (!wheel.chosenSlice.Value.isStashSlice ? "slot " + wheel.chosenSlice.Value.slotID : "stash"), Split.WheelVector(wearerSeat), wearer.input.interactIsPressed, backpack == null ? "gone" : string.Format("{0} {1:0.0} m", backpack.itemState, Vector3.Distance(backpack.transform.position, wearer.Center)));
                            }
                            catch (Exception ex) { wheelLog += " [" + ex.Message + "]"; }
                            finally { Ctx.Enter(1); }
                        }
                        yield return new WaitForSeconds(0.8f);

                        var worn = !wearer.player.backpackSlot.IsEmpty();
                        Note(string.Format("player {0} wears a backpack (hold X, stick down)", wearerSeat), worn, (worn ? "backpack on player " + wearerSeat + "'s back" : "no backpack on the back") + (worn ? "" : ";" + wheelLog));
                        if (!worn) continue;

                        // The default warp spot is 1.8 m above the wearer. Six directions 1.5 m
                        // out are tried, skipping any blocked by terrain from the wearer, and the
                        // first with floor within 0.6 m of the wearer's ground height wins, 1 m
                        // above that floor.
                        var warpTo = wearer.Center + Vector3.up * 1.8f;
                        var side = Vector3.Cross(Vector3.up, forward).normalized;
                        foreach (var offset in new[] { side, -side, -forward, forward, (side - forward).normalized, (-side - forward).normalized })
                        {
                            var spot = wearer.Center + offset * 1.5f;
                            if (HelperFunctions.LineCheck(wearer.Center, spot, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform != null) continue;
                            var floor = HelperFunctions.LineCheck(spot + Vector3.up * 2f, spot + Vector3.down * 4f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
                            if (floor.transform != null && Mathf.Abs(floor.point.y - wearer.data.groundPos.y) <= 0.6f)
                            {
                                warpTo = floor.point + Vector3.up * 1f;
                                break;
                            }
                        }
                        var giverFrom = giver.Center;
                        Ctx.Enter(giverSeat);
                        // The warp RPC is sent to all as the giver's seat.
                        try { giver.photonView.RPC("WarpPlayerRPC", RpcTarget.All, warpTo, false); }
                        finally { Ctx.Enter(1); }
                        yield return new WaitForSeconds(1.5f);
                        Debug.Log(string.Format("[SplitScreen] test warp of player {0}: from {1} to {2}, now {3}, {4:0.0} m from player {5}", giverSeat, giverFrom, warpTo, giver.Center, Vector3.Distance(giver.Center, wearer.Center), wearerSeat));

                        // The gift is the first non-backpack item whose UI data allows
                        // backpacking; it is spawned 0.5 m above the giver and picked up.
                        var giftItem = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values.FirstOrDefault(i => i is not Backpack && i.UIData != null && i.UIData.canBackpack);
                        Item gift = null;
                        if (giftItem != null)
                        {
                            var giftObject = PhotonNetwork.InstantiateItemRoom(giftItem.name, giver.Center + Vector3.up * 0.5f, Quaternion.identity, true);
                            yield return new WaitForSeconds(1f);
                            gift = giftObject != null ? giftObject.GetComponent<Item>() : null;
                        }
                        if (gift != null)
                        {
                            Ctx.Enter(giverSeat);
                            try { gift.Interact(giver); }
                            finally { Ctx.Enter(1); }
                        }
                        yield return new WaitForSeconds(2f);

                        // Without something in hand there is nothing to put in, so this wearer is
                        // skipped.
                        if (giver.data.currentItem == null)
                        {
                            Note(string.Format("player {0} puts an item in player {1}'s backpack", giverSeat, wearerSeat), false, "player " + giverSeat + " has nothing to put in");
                            continue;
                        }
                        var giftName = giver.data.currentItem.name;
                        // pack is passed by ref to FilledSlots and reset at the end of the
                        // iteration, so each wearer starts fresh.
                        pack.bag = BackpackReference.GetFromEquippedBackpack(wearer);
                        var countBefore = FilledSlots(ref pack);
                        // aim is a field shared with HoldAim: it is zeroed before the hold starts,
                        // then set from OpenWheelAimingAtSlot1 while the giver's seat is active.
                        aim = Vector2.zero;
                        StartCoroutine(HoldAim(pads[giverSeat], 2f, GamepadButton.West));
                        yield return new WaitForSeconds(0.25f);
                        Ctx.Enter(giverSeat);
                        try { aim = OpenWheelAimingAtSlot1(pack.bag, wearer); }
                        finally { Ctx.Enter(1); }

                        for (var attempt = 0; attempt < 4; attempt++)
                        {
                            yield return new WaitForSeconds(0.4f);
                            Ctx.Enter(giverSeat);
                            try
                            {
                                var wheel = GUIManager.instance.backpackWheel;
                                Debug.Log(string.Format("[SplitScreen] test wheel of player {0}: open {1}, chosen {2}, ", giverSeat, wheel.gameObject.activeInHierarchy, !wheel.chosenSlice.IsSome ? "none" : (wheel.chosenSlice.Value.isStashSlice ? "stash " : "slot ") + wheel.chosenSlice.Value.slotID)
                                    + string.Format("aim {0}, interact held {1}, wheel input {2}, distance to wearer {3:0.0} m, ", aim, giver.input.interactIsPressed, Split.WheelVector(giverSeat), Vector3.Distance(giver.Center, wearer.Center))
                                    + string.Format("bag exists {0}, hand {1}, selected slot {2}", pack.bag.exists, giver.data.currentItem == null ? "empty" : giver.data.currentItem.name, giver.refs.items.currentSelectedSlot));
                            }
                            catch (Exception ex) { Debug.Log("[SplitScreen] test wheel log: " + ex.Message); }
                            finally { Ctx.Enter(1); }
                        }
                        yield return new WaitForSeconds(0.9f);

                        var countAfter = FilledSlots(ref pack);
                        // Passes when the hand is empty and exactly one more slot is filled, e.g.
                        // 0 -> 1.
                        Note(string.Format("player {0} puts an item in player {1}'s backpack (hold X, aim at slot 1)", giverSeat, wearerSeat),
                            giver.data.currentItem == null && countAfter == countBefore + 1,
                            string.Format("{0}: player {1}'s hand {2}, backpack items {3} -> {4}", giftName, giverSeat, giver.data.currentItem == null ? "empty" : "still full", countBefore, countAfter));
                        // Taking out is only tried after a successful put-in, using the same hold
                        // and aim.
                        if (countAfter != countBefore + 1) continue;

                        aim = Vector2.zero;
                        StartCoroutine(HoldAim(pads[giverSeat], 2f, GamepadButton.West));
                        yield return new WaitForSeconds(0.25f);
                        Ctx.Enter(giverSeat);
                        try { aim = OpenWheelAimingAtSlot1(pack.bag, wearer); }
                        finally { Ctx.Enter(1); }
                        yield return new WaitForSeconds(3f);

                        var countTaken = FilledSlots(ref pack);
                        // Passes when the giver holds something again and one fewer slot is
                        // filled.
                        Note(string.Format("player {0} takes it out of player {1}'s backpack", giverSeat, wearerSeat),
                            giver.data.currentItem != null && countTaken == countAfter - 1,
                            string.Format("player {0} holds {1}, backpack items {2} -> {3}", giverSeat, giver.data.currentItem == null ? "nothing" : giver.data.currentItem.name, countAfter, countTaken));
                        pack = default(BagLocals);
                    }
                    if (backpackItem == null)
                    {
                        Note("backpacks", false, "no backpack in the item list");
                    }

                    Note("everyone looks different", Outfits.AllDifferent(players, out var outfitDetail), outfitDetail);
                    // A worn backpack shows when the view of the pack on the wearer's back is active.
                    bool BackpackShown(Character c) => c.refs.backpackHandler && c.refs.backpackHandler.backpackVisuals && c.refs.backpackHandler.backpackVisuals.view && c.refs.backpackHandler.backpackVisuals.view.activeInHierarchy;
                    // Wearers are taken from seats 2 and up; each anonymous object prints its seat
                    // and onBack in the detail.
                    var wearers = Enumerable.Range(2, players - 1).Where(k => !Split.CharOf(k).player.backpackSlot.IsEmpty()).Select(k => new { player = k, onBack = BackpackShown(Split.CharOf(k)) }).ToList();
                    Note("backpacks show on players' backs", wearers.Count > 0 && wearers.All(w => w.onBack), wearers.Count != 0 ? string.Join(", ", wearers) : "nobody wears a backpack");

                    // Seats 2 and up get hunger and poison, and seat 2 also gets injury, so the
                    // status bars and hurt edge have something to show.
                    for (var seat = 2; seat <= players; seat++)
                    {
                        var who = Split.CharOf(seat);
                        Ctx.Enter(seat);
                        try
                        {
                            who.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.2f, false, true, true, false, false);
                            who.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.15f, false, true, true, false, false);
                            if (seat == 2) who.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.1f, false, true, true, false, false);
                        }
                        finally { Ctx.Enter(1); }
                    }
                    yield return new WaitForSeconds(0.15f);

                    // PerView.DebugCameras is set just before the status capture, and then each
                    // HUD's hurt edge is logged.
                    PerView.DebugCameras = 8;
                    ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-status.png"));
                    foreach (var hud in Object.FindObjectsByType<GUIManager>(FindObjectsSortMode.None))
                    {
                        var hurt = hud.injurySVFX;
                        Debug.Log(string.Format("[SplitScreen] test hurt edge of player {0}: ", Owners.Of(hud)) + (hurt == null ? "none" : string.Format("{0} active {1}, renderer {2}, under {3}, seat by place {4}", hurt.name, hurt.gameObject.activeInHierarchy, hurt.renderer == null ? "none" : hurt.renderer.GetType().Name + " enabled " + hurt.renderer.enabled + " layer " + hurt.renderer.gameObject.layer + " intensity " + hurt.renderer.sharedMaterial?.GetFloat("_Intensity"), hurt.transform.root.name, Owners.Of(hurt))));
                    }
                    yield return new WaitForSeconds(1.2f);

                    // Bars are collected once and filtered by owner seat in Shows.
                    var bars = Object.FindObjectsByType<StaminaBar>(FindObjectsSortMode.None);
                    for (var seat = 2; seat <= players; seat++)
                    {
                        // One of this seat's stamina bars has the part for the status active.
                        bool Shows(CharacterAfflictions.STATUSTYPE type) => bars.Any(b => Owners.Of(b) == seat && b.afflictions != null && b.afflictions.Any(a => a && a.afflictionType == type && a.gameObject.activeInHierarchy));
                        var who = Split.CharOf(seat);
                        var canHunger = who.refs.afflictions.canGetHungry;
                        // Hunger is only required when the character can get hungry.
                        Note(string.Format("player {0}'s stamina bar shows hunger and poison", seat),
                            Shows(CharacterAfflictions.STATUSTYPE.Poison) && (Shows(CharacterAfflictions.STATUSTYPE.Hunger) || !canHunger),
                            string.Format("hunger {0:0.00} shown {1}{2}, poison {3:0.00} shown {4}", who.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger), Shows(CharacterAfflictions.STATUSTYPE.Hunger), !canHunger ? " (by a campfire: no hunger there)" : "", who.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison), Shows(CharacterAfflictions.STATUSTYPE.Poison)));
                    }

                    // Statuses are reset to zero so the later binocular check starts clean.
                    for (var seat = 2; seat <= players; seat++)
                    {
                        var who = Split.CharOf(seat);
                        Ctx.Enter(seat);
                        try
                        {
                            who.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0f, true);
                            who.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Poison, 0f, true);
                            who.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0f, true);
                        }
                        finally { Ctx.Enter(1); }
                    }

                    // Matches either an item carrying the binocular overlay action or one whose
                    // name contains "Binocular".
                    var binocularItem = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values.FirstOrDefault(i => i.GetComponentInChildren<Action_ShowBinocularOverlay>(true) != null || i.name.Contains("Binocular"));
                    // The first seat from 2 with empty hands. FirstOrDefault gives 0 when there is
                    // none, which the looker < 2 check below catches.
                    var looker = Enumerable.Range(2, players - 1).FirstOrDefault(k => !Split.CharOf(k).data.currentItem);
                    if (binocularItem == null)
                    {
                        Note("binoculars", false, "no binoculars in the item list");
                    }
                    else if (looker < 2)
                    {
                        Note("binoculars", false, "every player's hands are full");
                    }
                    else
                    {
                        var holder = Split.CharOf(looker);
                        var binocularObject = PhotonNetwork.InstantiateItemRoom(binocularItem.name, holder.Center + Vector3.up * 0.5f, Quaternion.identity, true);
                        yield return new WaitForSeconds(1f);
                        var binoculars = binocularObject != null ? binocularObject.GetComponent<Item>() : null;
                        if (binoculars != null)
                        {
                            Ctx.Enter(looker);
                            try { binoculars.Interact(holder); }
                            finally { Ctx.Enter(1); }
                        }
                        yield return new WaitForSeconds(2f);

                        // The overlay action is run once before the capture and once after; the
                        // check expects the second run to turn it off.
                        var overlay = holder.data.currentItem == null ? null : holder.data.currentItem.GetComponentInChildren<Action_ShowBinocularOverlay>(true);
                        if (overlay != null)
                        {
                            Ctx.Enter(looker);
                            try { overlay.RunAction(); }
                            finally { Ctx.Enter(1); }
                        }
                        yield return new WaitForSeconds(1.5f);

                        ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-binoculars.png"));
                        var whileLooking = PerView.FeatureReport();
                        yield return new WaitForSeconds(0.5f);

                        if (overlay != null)
                        {
                            Ctx.Enter(looker);
                            try { overlay.RunAction(); }
                            finally { Ctx.Enter(1); }
                        }
                        yield return new WaitForSeconds(0.5f);

                        var putDown = PerView.FeatureReport();
                        // While looking, the report must name only this player (no comma) and end
                        // with "for player N"; after putting down it must read "none".
                        Note(string.Format("binoculars only for player {0}", looker), overlay != null && whileLooking.EndsWith(string.Format("for player {0}", looker)) && !whileLooking.Contains(",") && putDown == "none",
                            overlay == null ? "player " + looker + " could not hold the binoculars" : "while looking: " + whileLooking + "; put down: " + putDown);
                    }
                }

                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "splitscreen-test-island2.png"));
                yield return new WaitForSeconds(2f);
            }

            // The default run ends here, writing whatever steps were noted.
            Finish();
        }
    }
}
