/*
 * Drives debug scenarios for split-screen mode. Each call to Tick applies the mute and screenshot
 * options and, when the fake-gamepad option is on, runs FakePad. FakePad creates a virtual gamepad
 * and, while SplitManager reports the split as active, builds a fresh gamepad state from a timed
 * script and queues it to that device. The DebugScript config string chooses the script. Each
 * script reads t, the unscaled seconds since the split became active, and uses time windows to
 * decide which buttons or sticks to hold and which one-shot steps to fire, such as spawning items,
 * warping players, jumping segments or logging. The scripts share the _once key set, which is
 * cleared when the split goes inactive, and DumpHud writes the HUD hierarchy to a file once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.UI;
using Zorro.ControllerSupport;
using Zorro.Core;

namespace PeakSplitScreen;

// Dev-only instruments, gated by the debug config entries.
internal static class DebugTools
{
    /// <summary>
    /// The split player's virtual gamepad. FakePad creates it, and creates it again whenever it is
    /// null or has been removed from the input system.
    /// </summary>
    static UnityEngine.InputSystem.Gamepad _virtualPad;
    // A second virtual device, added only for the twopads script.
    static UnityEngine.InputSystem.Gamepad _p1VirtualPad;

    // Whatever script points p2 at the virtual device has to use this, not
    // Gamepad.current: with a pad plugged in the split device never becomes the
    // current gamepad and the script would silently drive nothing.
    public static UnityEngine.InputSystem.Gamepad VirtualPad =>
        _virtualPad != null && _virtualPad.added ? _virtualPad : null;

    /// <summary>
    /// The unscaled time at which the split was first seen active. A value of -1 means it has not
    /// been seen yet, and FakePad sets it back to -1 each time the split is inactive.
    /// </summary>
    static float _activeSince = -1f;
    /// <summary>
    /// Starts at 0, so the first screenshot is taken on the first call with screenshots enabled.
    /// </summary>
    static float _nextShot;
    static int _shot;
    /// <summary>
    /// The default timeline's current phase name. It is compared with the new name to fire one-shot
    /// steps and to log each phase once.
    /// </summary>
    static string _phase = "";
    static string _twoPhase = "";
    /// <summary>
    /// The last action whose binding Press logged, so a held action logs its control only once, not
    /// on every call.
    /// </summary>
    static string _pressLogged = null;
    /// <summary>
    /// Never cleared, so DumpHud runs at most once, on the first active call where
    /// GUIManager.instance exists.
    /// </summary>
    static bool _dumped;
    // One-shot actions for long scripts, keyed by the moment they were first due.
    static readonly System.Collections.Generic.HashSet<string> _once = new();
    /// <summary>
    /// Tracks whether the scripted W key is currently down, so a keyboard state event is queued
    /// only when that changes.
    /// </summary>
    static bool _keyDown;

    public static void Tick()
    {
        // Sets the listener volume to zero and unpauses it on every call. The game stays silent
        // while its audio keeps running.
        if (Plugin.DebugMute.Value) { AudioListener.volume = 0f; AudioListener.pause = false; }
        if (Plugin.DebugFakeGamepad.Value) FakePad();

        // For menushot, keep the split button selected.
        if ((Plugin.DebugScript.Value ?? "").Trim().ToLowerInvariant() == "menushot"
            && MenuOption.SplitButton != null
            && EventSystem.current != null
            && EventSystem.current.currentSelectedGameObject != MenuOption.SplitButton.gameObject)
        {
            // Select runs only when something else is selected, so any navigation away from the
            // split button is undone on the next call.
            MenuOption.SplitButton.Select();
        }

        // Shots use unscaled time, so pausing or time scaling does not stop them, and they come at
        // most every 4 seconds. The counter wraps at 30, so file names run shot00 to shot29
        // followed by the scene name. The 31st shot (_shot = 30) writes shot00 again for the same
        // scene.
        if (Plugin.DebugScreenshots.Value && Time.unscaledTime >= _nextShot)
        {
            _nextShot = Time.unscaledTime + 4f;
            // CreateDirectory does nothing when the folder already exists, so calling it before
            // each shot also recovers from the folder being deleted.
            string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "splitscreen-shots");
            Directory.CreateDirectory(dir);
            string scene = SceneManager.GetActiveScene().name;
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, $"shot{_shot++ % 30:00}-{scene}.png"));
        }
    }

    static void FakePad()
    {
        // Running in the background and ignoring focus let the queued states reach the game even
        // while its window is not focused.
        if (_virtualPad == null || !_virtualPad.added)
        {
            Application.runInBackground = true;
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            _virtualPad = InputSystem.AddDevice<UnityEngine.InputSystem.Gamepad>("SplitScreen Virtual Pad");
            Plugin.Log.LogInfo("[debug] Added virtual gamepad.");
        }
        // The second pad exists only for the twopads script. It is added the same way as the first
        // and is never removed here.
        if ((Plugin.DebugScript.Value ?? "").Trim().ToLowerInvariant() == "twopads")
        {
            if (_p1VirtualPad == null || !_p1VirtualPad.added)
            {
                _p1VirtualPad = InputSystem.AddDevice<UnityEngine.InputSystem.Gamepad>("SplitScreen Virtual Pad P1");
                Plugin.Log.LogInfo("[debug] Added player 1 virtual gamepad.");
            }
        }

        // While the split is inactive, nothing is queued. The script clock, the level clock used
        // by FogScript and PhotoScript, and the one-shot keys are all reset, so the timed scripts
        // start again from t = 0 on the next activation.
        if (!SplitManager.Active) { _activeSince = -1f; _levelAt = -1f; _once.Clear(); return; }
        if (_activeSince < 0f) _activeSince = Time.unscaledTime;
        float t = Time.unscaledTime - _activeSince;

        // The HUD dump waits until GUIManager exists, then runs once.
        if (!_dumped && GUIManager.instance != null)
        {
            _dumped = true;
            DumpHud();
        }

        // A new state with everything released is built on each call, so only what the script sets
        // now is held. A button is released on the first call after its window ends.
        var state = new UnityEngine.InputSystem.LowLevel.GamepadState();

        string script = (Plugin.DebugScript.Value ?? "").Trim().ToLowerInvariant();
        // The state is queued to the split pad even when a script sets nothing, which releases
        // anything held before. Any other script value, including an empty one, falls through to
        // the default timeline below.
        if (script == "passport") { PassportScript(t, ref state); InputSystem.QueueStateEvent(_virtualPad, state); return; }
        if (script == "run") { RunScript(t, ref state); InputSystem.QueueStateEvent(_virtualPad, state); return; }
        if (script == "fog") { FogScript(t); InputSystem.QueueStateEvent(_virtualPad, state); return; }
        if (script == "photo") { PhotoScript(t); InputSystem.QueueStateEvent(_virtualPad, state); return; }
        if (script == "twopads") { TwoPadsScript(t, ref state); InputSystem.QueueStateEvent(_virtualPad, state); return; }

        // Default timeline in seconds of t: turn, spawn an item in front of player 2, pick it up,
        // open and release the emote wheel, eat with UsePrimary, spawn an injury zone, then player
        // 2 passes out and dies. One-shot steps compare against _phase, which still holds the
        // previous name until after this chain. For example, at t = 5.02 after a call at 4.99,
        // _phase is still "turn around", so SpawnTestItem runs exactly once.
        string next;
        if (t < 3f) next = "idle";
        else if (t < 5f) { next = "turn around"; state.rightStick = new Vector2(1f, 0f); }
        else if (t < 7f) { next = "spawn test item"; if (_phase != next) SpawnTestItem(); }
        // Hold interact ~0.8s.
        else if (t < 7.8f) { next = "press interact"; Press(ref state, "Interact"); }
        else if (t < 10f) next = "holding item";
        else if (t < 12f) { next = "emote wheel open"; Press(ref state, "Emote"); state.leftStick = new Vector2(0f, 1f); state.rightStick = new Vector2(0f, 1f); }
        else if (t < 13f) { next = "emote wheel still open"; Press(ref state, "Emote"); state.leftStick = new Vector2(0f, 1f); state.rightStick = new Vector2(0f, 1f); }
        else if (t < 15f) next = "emote wheel released";
        else if (t < 21f) { next = "eat"; Press(ref state, "UsePrimary"); }
        else if (t < 22f) next = "after eating";
        else if (t < 27f) { next = "injury zone on p2"; if (_phase != next) SpawnZone(); }
        else if (t < 28f) { next = "injury zone gone"; if (_zone != null) UnityEngine.Object.Destroy(_zone); }
        else if (t < 38f) { next = "p2 passed out"; if (_phase != next) SplitManager.P2Character.PassOutInstantly(); state.rightStick = new Vector2(0.3f, 0f); }
        else if (t < 39f) next = "p2 still passed out";
        else if (t < 48f) { next = "p2 dead"; if (_phase != next && SplitContext.Enter()) { try { Character.Die(); } finally { SplitContext.Exit(); } } }
        else next = "done";

        // Logs only when the phase changes, so each phase is reported once at its start, with
        // item, split, health and player 2 audio status.
        if (next != _phase)
        {
            _phase = next;
            Plugin.Log.LogInfo($"[debug] virtual pad: {next} | {ItemInfo()} | {SplitManager.Status()} | {Health()} | {P2Audio.Status()}");
        }

        // Probe every half second around the pick-up and the pass-out.
        if ((t >= 5f && t < 10f) || (t >= 34f && t < 37f))
        {
            // _nextProbe limits probes to one every 0.5 s inside the two windows, 5 to 10 s and 34
            // to 37 s.
            if (Time.unscaledTime >= _nextProbe)
            {
                _nextProbe = Time.unscaledTime + 0.5f;
                Plugin.Log.LogInfo($"[debug] probe {ItemInfo()}{Probe()}");
            }
        }

        // Hold the item in front of p2's camera while it is on the ground, so the
        // interact scan finds it instead of racing gravity.
        if (t >= 5f && t < 8f && _testItem != null && _testItem.itemState == ItemState.Ground && SplitManager.P2Cam != null)
        {
            // Moves the item to _testDist along the camera's forward, raised by _testUp. If the
            // item sat at y = 10 with its collider centred at 9.7 when spawned, _testUp is 0.3, so
            // the collider centre lands on the camera's line of sight again.
            var cam = SplitManager.P2Cam.transform;
            _testItem.transform.position = cam.position + cam.forward * _testDist + Vector3.up * _testUp;
            if (_testItem.rig != null) _testItem.rig.position = _testItem.transform.position;
            // Pushes the moved transform and rigidbody into the physics scene now, so interaction
            // raycasts this frame hit the item where it was placed.
            Physics.SyncTransforms();
        }

        // Queued last, after all the presses for this call have been written into the state.
        InputSystem.QueueStateEvent(_virtualPad, state);
    }

    /// <summary>
    /// Drives both virtual pads for the twopads script. p1 is local and is queued here to the
    /// second pad. p2 is the caller's state, which FakePad queues to the split pad after this
    /// returns. Phases alternate between 2 s idle gaps and 3 s input windows, up to t = 30.
    /// </summary>
    static void TwoPadsScript(float t, ref UnityEngine.InputSystem.LowLevel.GamepadState p2)
    {
        var p1 = new UnityEngine.InputSystem.LowLevel.GamepadState();
        string next; bool push = false;

        // p2's pad must never be bound to p1, and p1's pad is claimed the moment it is used.
        if (t < 2f) next = "idle";
        else if (t < 5f) { next = "both pads mirrored (must not claim a p1 pad)"; p1.leftStick = p2.leftStick = new Vector2(0f, 1f); }
        else if (t < 7f) next = "idle 2";
        else if (t < 10f) { next = "p1 pad forward"; p1.leftStick = new Vector2(0f, 1f); }
        else if (t < 12f) next = "idle 3";
        else if (t < 15f) { next = "p2 pad forward"; p2.leftStick = new Vector2(0f, 1f); }
        else if (t < 17f) next = "idle 4";
        // Turn with p1's pad on its own stick: this is the per-player steering check.
        else if (t < 20f) { next = "p1 pad turn"; p1.rightStick = new Vector2(1f, 0f); }
        else if (t < 22f) next = "idle 5";
        else if (t < 25f) { next = "keyboard W"; push = true; }
        else if (t < 27f) next = "idle 6";
        else if (t < 30f) { next = "p1 pad back"; p1.leftStick = new Vector2(0f, -1f); }
        else next = "done";

        // The second pad is added by FakePad before this script runs. It gets its state on every
        // call, so its stick is released outside the input windows.
        if (_p1VirtualPad != null && _p1VirtualPad.added) InputSystem.QueueStateEvent(_p1VirtualPad, p1);

        // A held key is queued as a keyboard state event when it changes.
        if (_keyDown != push && Keyboard.current != null)
        {
            // Only a change is queued. The state built from Key.W holds W and no other key, and
            // the default state releases every key.
            _keyDown = push;
            InputSystem.QueueStateEvent(Keyboard.current, push
                ? new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.W)
                : default(UnityEngine.InputSystem.LowLevel.KeyboardState));
        }

        if (next != _twoPhase)
        {
            // This runs before _twoPhase is updated, so the line reports positions and look values
            // at the end of the phase that just finished. The first line names the empty phase.
            var p1c = Character.localCharacter;
            var p2c = SplitManager.P2Character;
            Plugin.Log.LogInfo($"[debug] twopads end of '{_twoPhase}': p1={(p1c != null ? p1c.Center.ToString() : "none")} p1look={(p1c != null ? p1c.data.lookValues.ToString() : "none")} p2={(p2c != null ? p2c.Center.ToString() : "none")} p2look={(p2c != null ? p2c.data.lookValues.ToString() : "none")} p1scheme={InputHandler.GetCurrentUsedInputScheme()} p1pad={(SplitManager.P1Pad != null ? SplitManager.P1Pad.displayName : "none")} p2pad={(SplitManager.Pad != null ? SplitManager.Pad.displayName : "none")}");
            _twoPhase = next;
        }
    }

    // Fire once, on the first tick at or after the moment the phase starts.
    static bool Once(float t, float at, string key) => t >= at && _once.Add(key);
    // Hold a button for a few frames, then let it go.
    static bool Tap(float t, float at) => t >= at && t < at + 0.15f;

    /// <summary>
    /// One status line for the passport script. It reads player 2's held item directly, so it
    /// assumes P2Character is set.
    /// </summary>
    static void Say(string what)
    {
        Plugin.Log.LogInfo($"[debug] {what} | {P2Passport.Status()} | held={(SplitManager.P2Character.data.currentItem != null ? SplitManager.P2Character.data.currentItem.name : "none")} p1block={(GUIManager.instance != null && GUIManager.instance.windowBlockingInput)} p2block={(P2Hud.CloneGui != null && P2Hud.CloneGui.windowBlockingInput)} cursor={Cursor.lockState} scene={SceneManager.GetActiveScene().name}");
    }

    // Opens player 2's passport, walks the tabs, checks hat and sash, then closes it
    // and checks that input comes back.
    static void PassportScript(float t, ref UnityEngine.InputSystem.LowLevel.GamepadState state)
    {
        // Once is true on the first call whose t is at or past the given time and false
        // afterwards, because the key stays in _once. The key is not added before that time. Keys
        // must be unique within a run, so each step gets its own.
        if (Once(t, 6.5f, "pre")) Say("before opening");

        // Holds UsePrimary for 0.6 s to open the passport. The log at 8.8 s records the result.
        if (t >= 7f && t < 7.6f) Press(ref state, "UsePrimary");
        if (Once(t, 8.8f, "opened")) Say("after use");

        // Eight rounds of moving through the tabs and options, logging after each.
        for (int step = 0; step < 8; step++)
        {
            // Round n starts at 9 + 3n s, so rounds start at 9, 12, up to 30, and the last tap
            // ends at 32.55. Within a round, taps fall at +0, +0.4, +0.8, +1.4, +2 and +2.4 s, and
            // logs at +0.75 and +2.3. Each tap is held for 0.15 s, so a frame longer than that can
            // skip it.
            float at = 9f + step * 3f;

            // Even rounds start with DpadRight and odd rounds with DpadDown. For example, round 1
            // taps DpadDown at 12 s and then DpadRight at 12.4 s.
            if (Tap(t, at)) state = state.WithButton(step % 2 == 0 ? UnityEngine.InputSystem.LowLevel.GamepadButton.DpadRight : UnityEngine.InputSystem.LowLevel.GamepadButton.DpadDown, true);
            if (Tap(t, at + 0.4f)) state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadRight, true);
            if (Once(t, at + 0.75f, "moved" + step)) Say($"tab {step} moved");
            if (Tap(t, at + 0.8f)) state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.South, true);
            if (Tap(t, at + 1.4f)) state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadDown, true);
            // This step pushes the left stick fully left for the tap window instead of pressing a
            // button.
            if (Tap(t, at + 2f)) state.leftStick = new Vector2(-1f, 0f);
            if (Once(t, at + 2.3f, "tab" + step)) Say($"tab {step} picked");
            if (Tap(t, at + 2.4f)) state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.RightShoulder, true);
        }

        // After the rounds, LeftShoulder is tapped at 33.5 s, and East is tapped at 35 s, between
        // the logs before and after closing.
        if (Tap(t, 33.5f)) state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.LeftShoulder, true);
        if (Once(t, 34.5f, "end")) Say("before closing");
        if (Tap(t, 35f)) state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.East, true);
        if (Once(t, 37f, "closed")) Say("after closing");

        // Walks forward for 2 s after closing, so the 40 s log shows whether movement input
        // reaches player 2 again.
        if (t >= 38f && t < 40f) state.leftStick = new Vector2(0, 1f);
        if (Once(t, 40f, "walked")) Say("after walking");

        // Reopens with the same 0.6 s UsePrimary hold. The hat and sash check runs at 43.3 s, with
        // the passport open again.
        if (t >= 41f && t < 41.6f) Press(ref state, "UsePrimary");
        if (Once(t, 43f, "reopened")) Say("reopened");

        // Check that the hat and sash options change what player 2 wears.
        if (Once(t, 43.3f, "hatsash")) HatSashCheck();

        // Start is tapped at 44 s. The final log reports whether player 2's cloned pause menu
        // became active.
        if (Tap(t, 44f)) state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.Start, true);
        if (Once(t, 46f, "done")) Say("done (closed with start; pause menu should not be open: paused=" + (P2Hud.CloneGui != null && P2Hud.CloneGui.pauseMenu != null && P2Hud.CloneGui.pauseMenu.activeSelf) + ")");
    }

    static void RunScript(float t, ref UnityEngine.InputSystem.LowLevel.GamepadState state)
    {
        // Starts a run from the airport, then loops walking, jumping, turning, interacting,
        // sprinting and dropping, logging every ten seconds.
        if (SceneManager.GetActiveScene().name == "Airport")
        {
            // In the airport, the script only starts a run once at 8 s through the check-in kiosk
            // and sends no input. Nothing happens if no kiosk is found.
            if (Once(t, 8f, "start"))
            {
                var kiosk = UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>();
                Plugin.Log.LogInfo($"[debug] starting a run, kiosk={kiosk != null}");
                if (kiosk != null) kiosk.StartGame(0);
            }
            return;
        }

        // A 20 s cycle. For example, t = 53 gives p = 13, which sprints forward, and p from 17 to
        // 20 holds nothing.
        float p = t % 20f;
        if (p < 8f) state.leftStick = new Vector2(0f, 1f);
        else if (p < 10f) { state.leftStick = new Vector2(0f, 1f); Press(ref state, "Jump"); }
        else if (p < 12f) state.rightStick = new Vector2(0.6f, 0f);
        else if (p < 13f) Press(ref state, "Interact");
        else if (p < 16f) { state.leftStick = new Vector2(0f, 1f); Press(ref state, "Sprint"); }
        else if (p < 17f) Press(ref state, "Drop");
        // The time given to Once is t rounded down to a multiple of 10, and the key is the decade
        // number, so one log fires on the first call of each decade. For example, t = 53.2 uses
        // key "s5" with time 50.
        if (Once(t, Mathf.Floor(t / 10f) * 10f, "s" + (int)(t / 10f)))
            Plugin.Log.LogInfo($"[debug] run t={t:0} {ItemInfo()} | {SplitManager.Status()} | {Health()} | {P2Audio.Status()}");
    }

    // Clicks a different hat and sash for player 2 and reads back both the saved
    // choice and the hat that is actually shown.
    static void HatSashCheck()
    {
        // Runs only with the passport open and owned by player 2. Otherwise it logs why and clicks
        // nothing.
        var passport = PassportManager.instance;
        var items = Zorro.Core.Singleton<Customization>.Instance;
        if (passport == null || items == null || !passport.isOpen || !P2Passport.P2Owns)
        { Plugin.Log.LogInfo("[debug] hat/sash check skipped: passport not open for player 2"); return; }

        var d = P2Passport.P2Data();
        // The outfit index is clamped into the fits array before lookup. An out-of-range
        // currentOutfit such as 99 reads the last fit instead of throwing.
        var o = items.fits[Mathf.Clamp(d.currentOutfit, 0, items.fits.Length - 1)];
        Plugin.Log.LogInfo($"[debug] hat/sash check: outfit {d.currentOutfit} overrides hat={o.overrideHat} (to {o.overrideHatIndex})");

        foreach (var type in new[] { Customization.Type.Hat, Customization.Type.Sash })
        {
            // Counts and lists the indices of unlocked options. For example, "0 2 5" means three
            // unlocked out of the list's length.
            var options = items.GetList(type);
            int unlocked = 0; string names = "";
            for (int i = 0; i < options.Length; i++)
                if (!options[i].IsLocked) { unlocked++; names += i + " "; }

            int before = type == Customization.Type.Hat ? d.currentHat : d.currentSash;
            // Opens the tab first, so the passport's buttons show this type's options when
            // FindButton scans them.
            passport.OpenTab(type);

            // If no other unlocked option is there, fall back to a locked one, but say so:
            // that click bypasses the unlock and only tests that the equip path works.
            bool forced = false;
            // Looks for an unlocked option other than the current one.
            PassportButton target = FindButton(passport, before, allowLocked: false);
            if (target == null)
            {
                forced = true;
                // With no other unlocked option, unlock-all is switched on and the buttons are
                // rebuilt, so a locked option becomes clickable.
                passport.testUnlockAll = true;
                passport.SetButtons(false);
                target = FindButton(passport, before, allowLocked: true);
            }

            // clicked is -1 when even the forced search finds nothing, and then no click happens.
            int clicked = target != null ? target.currentIndex : -1;
            if (target != null) target.button.onClick.Invoke();

            // The data is read again after the click, so after shows what the click saved and not
            // the value read before it.
            d = P2Passport.P2Data();
            int after = type == Customization.Type.Hat ? d.currentHat : d.currentSash;
            // CHANGED needs the saved value to equal the clicked index and differ from before. For
            // example, before = 0, clicked = 3, after = 3 is CHANGED. after = 0, or clicked = -1,
            // is NOT CHANGED.
            Plugin.Log.LogInfo($"[debug] {type}: options={options.Length} unlocked={unlocked} [{names.Trim()}] before={before} clicked={clicked}{(forced ? " (locked option, unlock forced for the test)" : "")} after={after} -> {(after == clicked && clicked != before ? "CHANGED" : "NOT CHANGED")} | hat shown={HatShown()}");

            // A forced test clicks the original option back, then switches unlock-all off and
            // rebuilds the buttons, so the locked option is not left equipped or available.
            if (forced)
            {
                PassportButton back = null;
                foreach (var b in passport.buttons)
                    if (b.isActiveAndEnabled && b.currentIndex == before) back = b;
                if (back != null) back.button.onClick.Invoke();
                passport.testUnlockAll = false;
                passport.SetButtons(false);
            }
        }
        Say("after hat/sash check");
    }

    static string HatShown()
    {
        // Returns the index of the first active hat object on player 2, "none" if none is active,
        // or "?" if the hat array is null.
        var refs = SplitManager.P2Character.refs.customization.refs.playerHats;
        if (refs == null) return "?";
        for (int i = 0; i < refs.Length; i++)
            if (refs[i] != null && refs[i].gameObject.activeSelf) return i.ToString();
        return "none";
    }

    static PassportButton FindButton(PassportManager pm, int current, bool allowLocked)
    {
        // Returns the first active button that has an option and shows an index other than
        // current. Locked options are skipped unless allowLocked is set, and null means no button
        // qualified.
        foreach (var b in pm.buttons)
        {
            if (b == null || !b.isActiveAndEnabled || b.currentOption == null || b.currentIndex == current) continue;
            if (!b.currentOption.IsLocked || allowLocked) return b;
        }
        return null;
    }

    // Starts a run, jumps through the segments dumping the fog stack at each, and tests
    // a storm zone with one player inside it and the other outside.
    static float _levelAt = -1f;
    /// <summary>
    /// _testZone is the last active wind chill zone found at 26 s into the level. _home1 and _home2
    /// keep where each player stood at 28 s, so the warps into the zone can be undone.
    /// </summary>
    static WindChillZone _testZone;
    static Vector3 _home1;
    static Vector3 _home2;
    /// <summary>
    /// Timeline in seconds since the level loaded: fog dump at 12, jump to the tropics at 14, dump
    /// and zone pick at 26, zone warps from 28 to 70, then caldera and kiln jumps with dumps, and
    /// player 2 passing out at 110 and dying at 118.
    /// </summary>
    static void FogScript(float t)
    {
        // _levelAt is cleared while in the airport, so sinceLevel counts from the first tick after a level
        // loads.
        if (SceneManager.GetActiveScene().name == "Airport") { _levelAt = -1f;
            // Starts a run once at 8 s of the script clock through the kiosk, as RunScript does.
            if (Once(t, 8f, "start")) { var k = UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>(); Plugin.Log.LogInfo($"[debug] starting a run, kiosk={k != null}"); if (k != null) k.StartGame(0); }
            return; }
        // Set on the first call outside the airport, so sinceLevel is 0 on that call.
        if (_levelAt < 0f) _levelAt = t;
        float sinceLevel = t - _levelAt;
        var p1 = Character.localCharacter;
        var p2 = SplitManager.P2Character;
        // Returns before any step while a character is missing. Once is not reached then, so steps
        // whose time has passed fire as soon as both exist.
        if (p1 == null || p2 == null) return;

        if (Once(sinceLevel, 12f, "dump1")) FogDump("on the beach");
        if (Once(sinceLevel, 14f, "jump")) { Plugin.Log.LogInfo("[debug] jumping to the tropics"); MapHandler.JumpToSegment(Segment.Tropics); }
        // Picks the last active zone in the order FindObjectsByType returns them. If its wind is
        // off, untilSwitch is set to -1 before the forced storm below.
        if (Once(sinceLevel, 26f, "wind")) { FogDump("in the tropics"); foreach (var z in UnityEngine.Object.FindObjectsByType<WindChillZone>(FindObjectsSortMode.None)) { if (z.isActiveAndEnabled) _testZone = z; } if (_testZone != null && !_testZone.windActive) _testZone.untilSwitch = -1f; Plugin.Log.LogInfo($"[debug] test zone={(_testZone != null ? _testZone.name + " bounds=" + _testZone.windZoneBounds : "none")}"); }

        // Force the zone's storm on, then warp the players into it one at a time:
        // whoever is inside must show a storm, the other must not.
        if (sinceLevel < 72f && _testZone != null)
        {
            // All three values are written on every call until 72 s, so the zone's own timers
            // never switch the wind off during the test.
            _testZone.windActive = true;
            _testZone.timeUntilNextWind = 200f;
            _testZone.untilSwitch = 100f;
            var b = _testZone.windZoneBounds;
            if (Once(sinceLevel, 28f, "homes")) { _home1 = p1.Center; _home2 = p2.Center; }
            if (Once(sinceLevel, 30f, "p2in")) p2.WarpPlayer(GroundIn(b), false);
            if (Once(sinceLevel, 50f, "swap")) { p2.WarpPlayer(_home2, false); p1.WarpPlayer(GroundIn(b), false); }
            if (Once(sinceLevel, 70f, "p1back")) p1.WarpPlayer(_home1, false);
            // Logs every 4 s from 26 s on, keyed by the 4 s slot. For example, sinceLevel = 31
            // uses key "f7" with time 28.
            if (sinceLevel >= 26f && Once(sinceLevel, Mathf.Floor(sinceLevel / 4f) * 4f, "f" + (int)(sinceLevel / 4f)))
                Plugin.Log.LogInfo($"[debug] fog l={sinceLevel:0} zoneActive={_testZone.windActive} intensity={_testZone.windIntensity:0.00} p1in={b.Contains(p1.Center)} p2in={b.Contains(p2.Center)} | {P2Fog.Status()}");
            // Returning here holds the later steps back until 72 s. When no zone was found, this
            // block is skipped and the later steps run at their own times.
            return;
        }

        // Each jump is followed 14 s later by a fog dump, giving the segment time to load.
        if (Once(sinceLevel, 74f, "caldera")) { Plugin.Log.LogInfo("[debug] jumping to the caldera"); MapHandler.JumpToSegment(Segment.Caldera); }
        if (Once(sinceLevel, 88f, "dump3")) FogDump("in the caldera");
        if (Once(sinceLevel, 92f, "kiln")) { Plugin.Log.LogInfo("[debug] jumping to the kiln"); MapHandler.JumpToSegment(Segment.TheKiln); }
        if (Once(sinceLevel, 106f, "dump4")) FogDump("in the kiln");

        // Player 2 passes out, then dies.
        if (Once(sinceLevel, 110f, "p2out")) { Plugin.Log.LogInfo($"[debug] p2 passes out at {p2.Center}"); p2.PassOutInstantly(); }
        // Die runs with SplitContext entered, and Exit is in finally so the context is left even
        // if Die throws. If Enter returns false, Die is not called.
        if (Once(sinceLevel, 118f, "p2dead")) { if (SplitContext.Enter()) { try { Character.Die(); } finally { SplitContext.Exit(); } } }
        // After the zone test, positions and player 2's pass-out and death flags are logged every
        // 4 s until 130 s.
        if (sinceLevel >= 72f && sinceLevel < 130f && Once(sinceLevel, Mathf.Floor(sinceLevel / 4f) * 4f, "g" + (int)(sinceLevel / 4f)))
            Plugin.Log.LogInfo($"[debug] fog l={sinceLevel:0} p1={p1.Center} p2={p2.Center} p2dead={p2.data.dead} p2out={p2.data.passedOut} | {P2Fog.Status()}");
    }

    // Photo poses: at each of three segments, player 2 is placed in front of player 1
    // and both face each other.
    static void PhotoScript(float t)
    {
        // Same airport handling as FogScript, without the log line.
        if (SceneManager.GetActiveScene().name == "Airport") { _levelAt = -1f;
            if (Once(t, 8f, "start")) { var k = UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>(); if (k != null) k.StartGame(0); }
            return; }
        if (_levelAt < 0f) _levelAt = t;
        float sinceLevel = t - _levelAt;
        var p1 = Character.localCharacter;
        var p2 = SplitManager.P2Character;
        if (p1 == null || p2 == null) return;
        var stops = new[] { Segment.Beach, Segment.Tropics, Segment.Alpine };
        // Each stop lasts 24 s. For example, sinceLevel = 50 gives stop 2 (Alpine) with s = 2. The beach
        // stop needs no jump.
        int stop = (int)(sinceLevel / 24f);
        // After the third stop, at 72 s and beyond, the script does nothing more.
        if (stop >= stops.Length) return;
        float s = sinceLevel - stop * 24f;

        // The beach is where the run starts, so only stops 1 and 2 jump, at 24 s and 48 s.
        if (stop > 0 && Once(sinceLevel, stop * 24f, "jump" + stop)) MapHandler.JumpToSegment(stops[stop]);
        // Six seconds into each stop, player 2 is placed 3.2 m ahead of player 1 along player 1's
        // flat look direction, starting 3 m up. A near-zero look direction falls back to world
        // forward.
        if (Once(sinceLevel, stop * 24f + 6f, "place" + stop))
        {
            var fwd = p1.data.lookDirection_Flat;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            var at = p1.Center + fwd.normalized * 3.2f + Vector3.up * 3f;
            // Drops the point onto the first non-trigger surface within 10 m below, then lifts it
            // 1.2 m. If nothing is hit, player 2 is warped to the point 3 m up.
            if (Physics.Raycast(at, Vector3.down, out var hit, 10f, ~0, QueryTriggerInteraction.Ignore))
                at = hit.point + Vector3.up * 1.2f;
            p2.WarpPlayer(at, false);
        }
        // From 8 s to 22 s of each stop, both look values are rewritten on every call, holding the
        // pose against other input.
        if (s >= 8f && s < 22f)
        {
            // Face each other, looking slightly down.
            var dir = p2.Center - p1.Center; dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f)
            {
                // The same small downward offset is added to both flat directions before they are
                // turned into look angles, so each player looks slightly down.
                Vector3 tilt = Vector3.down * 0.12f;
                var aim = HelperFunctions.DirectionToLook(dir.normalized + tilt);
                var back = HelperFunctions.DirectionToLook(-dir.normalized + tilt);
                p1.data.lookValues = new Vector2(aim.x, aim.y);
                p2.data.lookValues = new Vector2(back.x, back.y);
            }
            // Pose status is logged every 4 s of sinceLevel while the pose is held.
            if (Once(sinceLevel, Mathf.Floor(sinceLevel / 4f) * 4f, "ph" + (int)(sinceLevel / 4f)))
                Plugin.Log.LogInfo($"[debug] photo stop={stop} s={s:0} p1={p1.Center} p2={p2.Center}");
        }
    }

    // A point on flat ground inside the bounds, with head room inside them too;
    // the centre if none is found.
    static Vector3 GroundIn(Bounds b)
    {
        // Samples points in the middle of the box, from 30 % to about 66 % of each side. For
        // example, i = 1 gives x at 0.3 + 0.4 × 0.7 = 0.58 and z at 0.3 + 0.4 × 0.3 = 0.42 of the
        // width.
        for (int i = 0; i < 40; i++)
        {
            float x = Mathf.Lerp(b.min.x, b.max.x, 0.3f + 0.4f * ((i * 7) % 10) / 10f);
            float z = Mathf.Lerp(b.min.z, b.max.z, 0.3f + 0.4f * ((i * 3) % 10) / 10f);
            // The ray starts 5 below the top and stops 5 above the bottom. A hit counts only on
            // ground flatter than about 37° (normal.y > 0.8) with the point 3 m above it still
            // inside the bounds. The returned point is 1.5 m above the ground.
            if (Physics.Raycast(new Vector3(x, b.max.y - 5f, z), Vector3.down, out var hit, b.size.y - 10f, ~0, QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.8f && b.Contains(hit.point + Vector3.up * 3f)) return hit.point + Vector3.up * 1.5f;
        }
        // The centre is returned without any ground check.
        return b.center;
    }

    static void FogDump(string where)
    {
        // The whole fog stack, named and with emitter state, so the next look at a
        // build says which layer is or is not rendering instead of guessing.
        var sb = new System.Text.StringBuilder($"[debug] fog objects {where}:");
        // Finds include inactive objects, so disabled layers still show up in the dump with
        // active=false.
        foreach (var s in UnityEngine.Object.FindObjectsByType<StormVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            sb.Append($"\n  StormVisual {s.name} active={s.isActiveAndEnabled} type={s.stormType} parts={s.part?.Length ?? 0} quad={s.quadRend != null} zoneIntensity={s.useWindChillZoneIntensity} sim={(s.part != null && s.part.Length > 0 && s.part[0] != null ? s.part[0].main.simulationSpace.ToString() : "?")}");
        foreach (var z in UnityEngine.Object.FindObjectsByType<WindChillZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            sb.Append($"\n  WindChillZone {z.name} active={z.isActiveAndEnabled} wind={z.windActive} bounds={z.windZoneBounds}");
        var fog = UnityEngine.Object.FindAnyObjectByType<Fog>(FindObjectsInactive.Include);
        sb.Append($"\n  Fog={(fog != null ? "yes enabled=" + fog.isActiveAndEnabled + " stops=" + (fog.stops != null) + " particles=" + (fog.fogParticles != null) : "no")}");
        var fs = UnityEngine.Object.FindAnyObjectByType<FogSphere>(FindObjectsInactive.Include);
        sb.Append($"\n  FogSphere={(fs != null ? "yes size=" + fs.currentSize.ToString("0") + " enable=" + fs.ENABLE : "no")}");
        // Reads both characters' positions without null checks. FogScript calls this only after
        // confirming both exist.
        sb.Append($"\n  DispelFogField={UnityEngine.Object.FindObjectsByType<DispelFogField>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length} PlayerShaderParams={UnityEngine.Object.FindAnyObjectByType<PlayerShaderParams>() != null} GloomSafeZones={Peak.GloomSafeZone.ALL_GLOOM_SAFE_ZONES.Count} p1={Character.localCharacter.Center} p2={SplitManager.P2Character.Center}");
        var lp = UnityEngine.Object.FindAnyObjectByType<LavaPost>(FindObjectsInactive.Include);
        sb.Append($"\n  LavaPost={(lp != null ? "yes enabled=" + lp.isActiveAndEnabled + " rend=" + (lp.rend != null && lp.rend.enabled) + " parent=" + (lp.transform.parent != null ? lp.transform.parent.name : "none") + " onMainCam=" + (MainCamera.instance != null && lp.transform.IsChildOf(MainCamera.instance.transform)) + " first=" + lp.firstIsActive : "no")}");
        var fch = UnityEngine.Object.FindAnyObjectByType<FogCutoutHandler>(FindObjectsInactive.Include);
        sb.Append($"\n  FogCutoutHandler={(fch != null ? "yes enabled=" + fch.isActiveAndEnabled + " zones=" + (fch.cutoutZones != null ? fch.cutoutZones.Length : 0) + " index=" + fch.index + " current=" + (fch.currentCutoutZone != null ? fch.currentCutoutZone.name : "none") : "no")}");
        Plugin.Log.LogInfo(sb.ToString());
    }

    // A test injury zone at player 2's feet.
    static GameObject _zone;
    /// <summary>
    /// A new GameObject with an InjurySphere, scaled 1.6, at player 2's ground position. The
    /// default timeline destroys it in the next phase. The log gives player 1's distance, to check
    /// player 1 is outside it.
    /// </summary>
    static void SpawnZone()
    {
        var p2 = SplitManager.P2Character;
        _zone = new GameObject("SplitScreen test injury zone");
        _zone.transform.position = p2.data.groundPos;
        _zone.transform.localScale = Vector3.one * 1.6f;
        _zone.AddComponent<InjurySphere>();
        Plugin.Log.LogInfo($"[debug] injury zone at {p2.data.groundPos}, p1 is {Vector3.Distance(Character.localCharacter.data.groundPos, p2.data.groundPos):0.0} m away");
    }

    static string HealthOf(Character c)
    {
        if (c == null || c.data == null) return "none";
        var a = c.refs.afflictions;
        // Besides reading, this clears the afflictions' m_inAirport flag whenever it is set, so
        // each health log changes that state.
        if (a.m_inAirport) a.m_inAirport = false;
        return $"inj={a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury):0.000} hun={a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger):0.000} out={c.data.passedOut}/{c.data.fullyPassedOut} dead={c.data.dead}";
    }

    /// <summary>
    /// Doubled braces write literal braces, giving text like P1{inj=0.000 …} P2{…}. The emote wheel
    /// parts are added only when each HUD has a wheel.
    /// </summary>
    static string Health() =>
        $"P1{{{HealthOf(Character.localCharacter)}}} P2{{{HealthOf(SplitManager.P2Character)}}} chars={Character.AllCharacters.Count} spec={(SplitManager.P2Spec != null ? SplitManager.P2Spec.name : "none")} p1spec={(MainCameraMovement.specCharacter != null ? MainCameraMovement.specCharacter.name : "none")} scene={SceneManager.GetActiveScene().name}" +
        (P2Hud.CloneGui != null && P2Hud.CloneGui.emoteWheel != null
            ? $" p2wheel={P2Hud.CloneGui.emoteWheel.activeSelf} chosen={(P2Hud.CloneGui.emoteWheel.GetComponent<EmoteWheel>() is EmoteWheel w && w.chosenEmoteData != null ? w.chosenEmoteData.emoteName : "none")}"
            : "") +
        (GUIManager.instance != null && GUIManager.instance.emoteWheel != null
            ? $" p1wheel={GUIManager.instance.emoteWheel.activeSelf}"
            : "");

    static string Slots(Player p)
    {
        if (p == null) return "none";
        string s = "";
        // One bracket per slot. For example, "[Apple][-][-]" is an apple in the first slot and two
        // empty slots.
        foreach (var slot in p.itemSlots) s += slot.IsEmpty() ? "[-]" : $"[{slot.GetPrefabName()}]";
        return s;
    }

    static string ItemInfo()
    {
        var p2 = SplitManager.P2Character;
        if (p2 == null || p2.data == null) return "no p2";
        // Returns "no p2" when player 2 or its data is missing. Otherwise it gives player 2's held
        // item, both players' slots and the name of the interactable player 2's interaction is
        // pointing at.
        var interaction = SplitExtras.P2Interaction;
        return $"held={(p2.data.currentItem != null ? p2.data.currentItem.name : "none")} slots={Slots(SplitManager.P2Player)} p1slots={Slots(Player.localPlayer)} hovered={(interaction != null ? interaction.bestInteractableName : "none")}";
    }

    // A test item right in front of player 2's camera.
    static Item _testItem;
    // How far from p2's camera the last test item had to be put, so it stops at a wall
    // and not inside one.
    static float _testDist = 1f;
    /// <summary>
    /// Vertical offset from the item's first collider centre up to its transform, measured at spawn
    /// time. It is used to keep the collider on the camera line while the item is held in view.
    /// </summary>
    static float _testUp;
    /// <summary>
    /// Earliest unscaled time for the next probe log.
    /// </summary>
    static float _nextProbe;
    static void SpawnTestItem()
    {
        var cam = SplitManager.P2Cam;
        if (cam == null) return;
        Item pick = null;
        // Prefer something simple and grabbable.
        var db = SingletonAsset<ItemDatabase>.Instance;
        // Takes the first non-null item as a fallback, but stops at the first one whose name
        // contains Apple or Granola.
        foreach (var it in db.Objects)
        {
            if (it == null) continue;
            if (pick == null) pick = it;
            if (it.name.Contains("Apple") || it.name.Contains("Granola")) { pick = it; break; }
        }
        if (pick == null) { Plugin.Log.LogWarning("[debug] no item prefab found"); return; }

        // A couple of paces in front of the camera, short of anything in the way.
        float dist = 1.1f;
        var self = SplitManager.P2Character != null ? SplitManager.P2Character.transform.root : null;
        // Casts 2 m ahead, ignoring triggers and player 2's own colliders, and keeps the item 0.25
        // m short of each hit, but no closer than 0.5 m. For example, a wall at 0.9 m gives 0.65
        // m, and a wall at 0.6 m gives 0.5 m.
        foreach (var h in Physics.RaycastAll(cam.transform.position, cam.transform.forward, 2f, ~0, QueryTriggerInteraction.Ignore))
        {
            // Skip p2's own colliders.
            if (h.collider.transform.root == self) continue;
            if (h.distance - 0.25f < dist) dist = Mathf.Max(0.5f, h.distance - 0.25f);
        }
        var at = cam.transform.position + cam.transform.forward * dist;
        // Instantiated over the network from the "0_Items/" resource path plus the prefab's name,
        // so the name must match a networked prefab there.
        var go = PhotonNetwork.Instantiate("0_Items/" + pick.name, at, Quaternion.identity, 0);
        _testItem = go.GetComponent<Item>();

        // Frozen, so gravity cannot have dropped it out of reach before the check runs.
        _testItem.SetKinematicNetworked(true, at, Quaternion.identity);
        // The distance used is stored so the hold-in-view step in FakePad keeps the item at the
        // same spot.
        _testDist = dist;
        // Only the first collider found is used, both for the height offset and for ignoring
        // collisions with every collider under player 2's root.
        var any = go.GetComponentInChildren<Collider>();
        _testUp = any != null ? at.y - any.bounds.center.y : 0f;

        // Stop its collider fighting with player 2's.
        if (any != null && self != null)
            foreach (var c in self.GetComponentsInChildren<Collider>(true))
                Physics.IgnoreCollision(any, c, true);

        Plugin.Log.LogInfo($"[debug] spawned test item {pick.name} at {at} dist={dist}");
    }

    static string ColInfo()
    {
        string s = "";
        // Called from Probe only when the test item exists. It lists every collider, including
        // inactive ones, with its layer, centre and x extent.
        foreach (var c in _testItem.GetComponentsInChildren<Collider>(true))
            s += $" col:{c.name}/{c.GetType().Name} en={c.enabled} act={c.gameObject.activeInHierarchy} trig={c.isTrigger} L{c.gameObject.layer} c={c.bounds.center} ext={c.bounds.extents.x:0.00}";
        return s;
    }

    static string Probe()
    {
        var interaction = SplitExtras.P2Interaction;
        var mc = SplitManager.P2MainCamera;
        var p2 = SplitManager.P2Character;
        string s = $" best={(interaction != null ? interaction.bestInteractableName : "?")} mcam={(mc != null ? $"{mc.transform.position}>{mc.transform.forward}" : "none")} p2cam={(SplitManager.P2Cam != null ? SplitManager.P2Cam.transform.position.ToString() : "none")}";
        // Item details are added only while a test item exists, followed by player 2's input flags
        // and both HUDs' blocking and wheel states.
        if (_testItem != null) s += $" item@{_testItem.transform.position} state={_testItem.itemState} block={_testItem.blockInteraction} cols={_testItem.GetComponentsInChildren<Collider>().Length} layer={_testItem.gameObject.layer}" + ColInfo();
        if (p2 != null)
            s += $" out={p2.data.passedOut} sticky={p2.data.currentStickyItem != null} interactPressed={p2.input.interactIsPressed} wasPressed={p2.input.interactWasPressed}";
        if (GUIManager.instance != null)
            s += $" winBlock={GUIManager.instance.windowBlockingInput} wheel={GUIManager.instance.wheelActive}";
        var clone = P2Hud.CloneGui;
        if (clone != null)
            s += $" p2winBlock={clone.windowBlockingInput} p2wheel={clone.wheelActive}";
        // Unlike the spawn cast, this ray includes triggers and does not skip player 2's
        // colliders, so everything within 2 m of player 2's main camera is listed.
        if (mc != null)
            foreach (var h in Physics.RaycastAll(mc.transform.position, mc.transform.forward, 2f, ~0, QueryTriggerInteraction.Collide))
                s += $" hit:{h.collider.name}/{h.collider.transform.root.name}@{h.distance:0.00}L{h.collider.gameObject.layer}";
        return s;
    }

    // Presses the action's buttons by writing the virtual pad, so a rebound or
    // non-obvious bind still reaches the game through the action system.
    static void Press(ref UnityEngine.InputSystem.LowLevel.GamepadState state, string actionName)
    {
        // Does nothing if player 2's actions are not set or the action name is not found.
        var action = SplitManager.P2Actions != null ? SplitManager.P2Actions.FindAction(actionName) : null;
        if (action == null) return;
        foreach (var c in action.controls)
        {
            // Only the action's controls on the split pad count. Bindings on other devices are
            // skipped.
            if (c.device != _virtualPad) continue;
            // Maps the control's name to the matching bit in the state. Triggers are pulled fully
            // to 1.
            switch (c.name)
            {
                case "buttonSouth": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.South, true); break;
                case "buttonWest":  state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.West, true); break;
                case "buttonNorth": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.North, true); break;
                case "buttonEast":  state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.East, true); break;
                case "leftShoulder": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.LeftShoulder, true); break;
                case "rightShoulder": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.RightShoulder, true); break;
                case "leftStickPress": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.LeftStick, true); break;
                case "rightStickPress": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.RightStick, true); break;
                case "up":    state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadUp, true); break;
                case "down":  state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadDown, true); break;
                case "left":  state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadLeft, true); break;
                case "right": state = state.WithButton(UnityEngine.InputSystem.LowLevel.GamepadButton.DpadRight, true); break;
                case "leftTrigger": state.leftTrigger = 1f; break;
                case "rightTrigger": state.rightTrigger = 1f; break;
                // An unmapped control name, such as a stick axis, moves on to the action's next
                // control instead of ending the search.
                default: continue;
            }
            // Only the first mapped control is pressed, and Press then returns. If no control
            // maps, nothing is pressed and nothing is logged.
            if (_pressLogged != actionName) { _pressLogged = actionName; Plugin.Log.LogInfo($"[debug] {actionName} -> {c.name}"); }
            return;
        }
    }

    // Writes the HUD's canvases, component type counts, a depth-limited tree and the
    // cameras to a file.
    static void DumpHud()
    {
        // Everything is collected under the root of GUIManager's transform, including inactive
        // objects.
        var sb = new System.Text.StringBuilder();
        var gui = GUIManager.instance;

        sb.AppendLine($"GUIManager path: {PathOf(gui.transform)}  screen={UnityEngine.Screen.width}x{UnityEngine.Screen.height}");
        sb.AppendLine($"hudCanvas={(gui.hudCanvas != null ? PathOf(gui.hudCanvas.transform) : "null")}");

        // One line per canvas, with its render mode, camera, sort order and scaler settings when a
        // CanvasScaler is present.
        foreach (var cv in gui.transform.root.GetComponentsInChildren<Canvas>(true))
        {
            var sc = cv.GetComponent<CanvasScaler>();
            sb.AppendLine($"CANVAS {PathOf(cv.transform)} mode={cv.renderMode} cam={(cv.worldCamera != null ? cv.worldCamera.name : "null")} order={cv.sortingOrder} root={cv.isRootCanvas} active={cv.gameObject.activeInHierarchy} enabled={cv.enabled}" +
                (sc != null ? $" scaler={sc.uiScaleMode} ref={sc.referenceResolution} match={sc.matchWidthOrHeight} screenMatch={sc.screenMatchMode}" : ""));
        }

        var counts = new System.Collections.Generic.SortedDictionary<string, int>();
        // Counts behaviours by full type name. Null entries are skipped, and the sorted dictionary
        // prints the types in alphabetical order.
        foreach (var c in gui.transform.root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (c == null) continue;
            string n = c.GetType().FullName;
            counts.TryGetValue(n, out int x); counts[n] = x + 1;
        }
        foreach (var kv in counts) sb.AppendLine($"TYPE {kv.Key} x{kv.Value}");

        // The tree goes four levels deep from the root, depths 0 to 3.
        Tree(gui.transform.root, 0, 3, sb);

        sb.AppendLine($"Interaction path: {(Interaction.instance != null ? PathOf(Interaction.instance.transform) : "null")}");
        foreach (var cam in Camera.allCameras)
            sb.AppendLine($"CAMERA {PathOf(cam.transform)} depth={cam.depth} rect={cam.rect} target={(cam.targetTexture != null ? cam.targetTexture.name : "screen")}");

        // Overwrites the same file under the BepInEx root each time it runs.
        File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "splitscreen-hud-dump.txt"), sb.ToString());
        Plugin.Log.LogInfo("[debug] HUD tree written.");
    }

    static string PathOf(Transform t)
    {
        string s = t.name;
        // Walks up the parents, prefixing each name. For example, Panel under Canvas under Root
        // gives "Root/Canvas/Panel".
        for (var p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
        return s;
    }

    static void Tree(Transform t, int depth, int max, StringBuilder sb)
    {
        string types = "";
        // Lists component type names, skipping Transform and CanvasRenderer, which every UI object
        // has.
        foreach (var c in t.GetComponents<Component>())
            if (c != null && c is not Transform && c is not CanvasRenderer) types += c.GetType().Name + ",";
        // Two spaces of indent per level. "+" marks an object active in itself and "-" one that is
        // not, whatever its parents' state.
        sb.AppendLine(new string(' ', depth * 2) + (t.gameObject.activeSelf ? "+ " : "- ") + t.name + " [" + types + "]");
        // Stops at max, so children of depth-3 objects are not written.
        if (depth >= max) return;
        foreach (Transform c in t) Tree(c, depth + 1, max, sb);
    }
}
