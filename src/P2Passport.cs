using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Core;

namespace PeakSplitScreen;

/// <summary>
/// Lets player 2 open and use the passport. An open is credited to whichever character used the
/// passport item. While player 2 owns the passport, its own updates run inside <see cref="SplitContext"/>
/// so they address player 2's character and data. Player 2's cosmetics are saved and restored, and
/// their controller navigates the passport.
/// </summary>
internal static class P2Passport
{
    /// <summary>
    /// Position matters: Load reads the saved setting by index in this order, Describe writes it in
    /// the same order, and idx[0..7] are assigned in it. Reordering scrambles existing saves, and
    /// the saved list must have exactly eight entries.
    /// </summary>
    private static readonly Customization.Type[] Order =
    {
        Customization.Type.Skin,
        Customization.Type.Accessory,
        Customization.Type.Eyes,
        Customization.Type.Mouth,
        Customization.Type.Outfit,
        Customization.Type.Hat,
        Customization.Type.Sash,
        Customization.Type.Medal,
    };

    private const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// Counts nested scoped PassportManager calls, such as one patched method calling another, so
    /// that only the outermost call enters and exits SplitContext.
    /// </summary>
    private static int _depth;
    /// <summary>
    /// Set only when the outermost Enter succeeded, so the finalizer never exits a context that
    /// this class did not open.
    /// </summary>
    private static bool _entered;

    /// <summary>True while the passport that is open, or last opened, belongs to player 2.</summary>
    public static bool P2Owns;

    /// <summary>Frame on which player 2's passport was last closed.</summary>
    private static int _closedFrame = -10;

    /// <summary>True while SplitContext is active on behalf of this passport.</summary>
    internal static bool InScope => _depth > 0;

    /// <summary>True while player 2's passport is showing.</summary>
    internal static bool OpenForP2 => P2Owns && PassportManager.instance != null && PassportManager.instance.isOpen;

    /// <summary>
    /// Whether player 2's pause input should be swallowed: while their passport is open and for two
    /// frames after it closes.
    /// </summary>
    internal static bool EatsPause => OpenForP2 || Time.frameCount - _closedFrame <= 2;

    /// <summary>
    /// On SetOption, Harmony runs OptionPostfix before ScopeFinalizer, so the save happens while
    /// player 2's context is still active.
    /// </summary>
    public static void Apply(Harmony h)
    {
        var me = typeof(P2Passport);
        Patch(h, AccessTools.Method(typeof(Action_Passport), nameof(Action_Passport.RunAction)),
            me, prefix: nameof(UsePrefix));
        Patch(h, AccessTools.Method(typeof(PassportManager), nameof(PassportManager.ToggleOpen)),
            me, postfix: nameof(TogglePostfix));
        foreach (var m in new[] { nameof(PassportManager.Initialize), nameof(PassportManager.OpenTab),
            nameof(PassportManager.SetButtons), nameof(PassportManager.SetOption) })
        {
            Patch(h, AccessTools.Method(typeof(PassportManager), m), me,
                prefix: nameof(ScopePrefix), finalizer: nameof(ScopeFinalizer));
        }
        Patch(h, AccessTools.Method(typeof(PassportManager), nameof(PassportManager.SetOption)),
            me, postfix: nameof(OptionPostfix));
        // Only the Player overloads are redirected. The ActorNumber overload used by Load and
        // P2Data is not patched.
        Patch(h, AccessTools.Method(typeof(PersistentPlayerDataService), nameof(PersistentPlayerDataService.GetPlayerData), new[] { typeof(Photon.Realtime.Player) }),
            me, prefix: nameof(PlayerArgPrefix));
        Patch(h, AccessTools.Method(typeof(PersistentPlayerDataService), nameof(PersistentPlayerDataService.SetPlayerData), new[] { typeof(Photon.Realtime.Player), typeof(PersistentPlayerData) }),
            me, prefix: nameof(PlayerArgPrefix));
        // SteamPrefix returns false while in scope, which skips the original stat write.
        Patch(h, AccessTools.Method(typeof(AchievementManager), nameof(AchievementManager.SetSteamStat), new[] { typeof(STEAMSTATTYPE), typeof(int) }),
            me, prefix: nameof(SteamPrefix));
        Patch(h, AccessTools.PropertyGetter(typeof(MenuWindow), nameof(MenuWindow.blocksPlayerInput)),
            me, postfix: nameof(BlocksPostfix));
        Patch(h, AccessTools.PropertyGetter(typeof(MenuWindow), nameof(MenuWindow.showCursorWhileOpen)),
            me, postfix: nameof(CursorPostfix));
        Patch(h, AccessTools.Method(typeof(MenuWindow), nameof(MenuWindow.TestCloseViaInput)),
            me, prefix: nameof(CloseInputPrefix));
    }

    /// <summary>
    /// Missing-wins: if a method is not found or cannot be patched we skip that one patch and keep the rest.
    /// </summary>
    private static void Patch(Harmony h, MethodBase m, Type me, string prefix = null, string postfix = null, string finalizer = null)
    {
        if (m == null)
        {
            // The method has no name to log here, so the patch method's name identifies it
            // instead.
            Plugin.Log.LogWarning($"Passport: method not found, not patched ({prefix ?? postfix ?? finalizer})");
            return;
        }

        try
        {
            h.Patch(m,
                prefix    != null ? new HarmonyMethod(me.GetMethod(prefix, AnyStatic)) : null,
                postfix   != null ? new HarmonyMethod(me.GetMethod(postfix, AnyStatic)) : null,
                finalizer: finalizer != null ? new HarmonyMethod(me.GetMethod(finalizer, AnyStatic)) : null);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Passport: could not patch {m.DeclaringType.Name}.{m.Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Records which player opened the passport. While it is already open (or closing), only the
    /// player who owns it can toggle it.
    /// </summary>
    private static bool UsePrefix(Action_Passport __instance)
    {
        var pm = PassportManager.instance;
        // With no manager, the original runs untouched.
        if (pm == null) return true;

        var holder = __instance.item != null ? __instance.item.holderCharacter : null;
        var byP2 = SplitManager.Active && holder != null && ReferenceEquals(holder, SplitManager.P2Character);

        var alreadyOpen = pm.isOpen || pm.closing;
        // While a passport is open or closing, returning false skips the action for the player who
        // does not own it, so they cannot toggle it. Ownership is left unchanged.
        if (alreadyOpen) return byP2 == P2Owns;

        P2Owns = byP2;
        return true;
    }

    private static void TogglePostfix(PassportManager __instance)
    {
        // ToggleOpen is patched for both opening and closing, so this postfix runs in both cases.
        if (!__instance.isOpen)
        {
            // Remember when player 2's passport closed, so their pause input stays swallowed briefly.
            if (P2Owns) _closedFrame = Time.frameCount;
            return;
        }

        // A failure in name or layout setup is logged, so the toggle itself still completes.
        try { OnOpened(__instance); }
        catch (Exception e) { Plugin.Log.LogError($"Passport open: {e}"); }
    }

    // ---- Redirect while player 2's own passport is updating ----------------

    private static void ScopePrefix()
    {
        if (!P2Owns || !SplitManager.Active) return;
        // Only the outermost call enters; inner calls just deepen the count. Enter returns false
        // if a context is already active or player 2 has no character.
        if (_depth++ == 0) _entered = SplitContext.Enter();
    }

    private static Exception ScopeFinalizer(Exception __exception)
    {
        // The finalizer runs even when the original throws. The depth check skips calls whose
        // prefix returned early without counting.
        if (_depth > 0 && --_depth == 0 && _entered)
        {
            _entered = false;
            SplitContext.Exit();
        }
        // Returning the exception rethrows it unchanged; returning null would swallow it.
        return __exception;
    }

    private static void OptionPostfix()
    {
        if (P2Owns && SplitManager.Active) Save();
    }

    private static void PlayerArgPrefix(ref Photon.Realtime.Player player)
    {
        // SplitContext does not swap PhotonNetwork.LocalPlayer. Data lookups made for the local
        // player inside the scope are therefore sent to player 2's entry.
        if (_depth > 0 && SplitManager.P2Photon != null && player != null && player == PhotonNetwork.LocalPlayer)
            player = SplitManager.P2Photon;
    }

    /// <summary>Steam stats are left alone while player 2's passport is in scope.</summary>
    private static bool SteamPrefix() => _depth == 0;

    private static void BlocksPostfix(MenuWindow __instance, ref bool __result)
    {
        if (!__result || !SplitManager.Active || __instance is not PassportManager) return;
        // Player 2's passport blocks input only while code runs in player 2's context, and player
        // 1's passport only outside it. This way each passport freezes only its owner.
        __result = P2Owns == SplitContext.Active;
    }

    private static void CursorPostfix(MenuWindow __instance, ref bool __result)
    {
        // Player 2 navigates with a controller, so their passport does not show a cursor.
        if (__result && SplitManager.Active && P2Owns && __instance is PassportManager)
            __result = false;
    }

    /// <summary>
    /// Returning false skips the game's close check for player 2's passport.
    /// </summary>
    private static bool CloseInputPrefix(MenuWindow __instance)
    {
        // Player 2's passport is closed by their own controller, not by the game's close input.
        return !SplitManager.Active || !P2Owns || __instance is not PassportManager;
    }

    /// <summary>
    /// Per-frame upkeep: restores the passport when split screen ends, loads player 2's cosmetics,
    /// gives them a passport, and navigates the open passport with player 2's controller: keep one
    /// selected <see cref="Selectable"/>, scale it up to show focus, and A/Cross clicks it.
    /// </summary>
    public static void Tick()
    {
        if (!SplitManager.Active)
        {
            // Teardown runs once, on the frame split screen ends.
            if (_wasActive)
            {
                _wasActive = false;
                var pm0 = PassportManager.instance;
                if (P2Owns && pm0 != null && pm0.isOpen) pm0.Close();
                P2Owns = false;
                Unselect();
                // Restores the full-screen layout. This does nothing if the frame was never built.
                Layout(PassportManager.instance, false);
            }
            return;
        }
        _wasActive = true;

        // Load player 2's saved cosmetics once for each new player 2.
        if (!ReferenceEquals(_loadedFor, SplitManager.P2Photon) && SplitManager.P2Photon != null)
        {
            var svc = GameHandler.GetService<PersistentPlayerDataService>();
            if (svc != null && Customization.Instance != null)
            {
                // Recorded only after the service and Customization exist, so loading is retried
                // on each tick until both are ready.
                _loadedFor = SplitManager.P2Photon;
                Load(svc);
            }
        }
        GivePassport();

        var pm = PassportManager.instance;
        if (pm != null && pm.isOpen && P2Owns)
        {
            Navigate(pm);
        }
        else if (_selected != null)
        {
            // Restores the enlarged control's scale once the passport closes or passes to player
            // 1.
            Unselect();
        }
    }

    private static bool _wasActive;

    /// <summary>
    /// Puts the passport item in player 2's hand once per character, three seconds after it
    /// appears, if they are alive, conscious and holding nothing.
    /// </summary>
    private static void GivePassport()
    {
        var c = SplitManager.P2Character;
        if (!ReferenceEquals(c, _seen))
        {
            _seen = c;
            _seenAt = Time.time;
            // Remember the name of the item the game spawns in the player's hand.
            var spawner = UnityEngine.Object.FindAnyObjectByType<SpawnItemInHand>();
            // Null when nothing spawns an item in hand. No passport is then given to this
            // character.
            _passportName = spawner != null && spawner.item != null ? spawner.item.gameObject.name : null;
        }
        if (_passportName == null || ReferenceEquals(_givenTo, c)) return;
        if (Time.time - _seenAt < 3f || c.data == null || c.data.dead || c.data.passedOut) return;
        // Marked before the empty-hand check, so each character gets only one attempt. If they are
        // holding something, they get no passport.
        _givenTo = c;
        if (c.data.currentItem != null) return;

        // The item is spawned inside player 2's context so that it lands in their hand. Exit only
        // runs if Enter succeeded.
        bool entered = SplitContext.Enter();
        try { c.refs.items.SpawnItemInHand(_passportName); }
        catch (Exception ex) { Plugin.Log.LogWarning($"Could not give player 2 a passport: {ex.Message}"); }
        finally { if (entered) SplitContext.Exit(); }

        Plugin.Log.LogInfo($"Gave player 2 a passport ({_passportName}).");
    }

    private static Character _seen;
    private static float _seenAt;
    private static Character _givenTo;
    private static string _passportName;

    private static Photon.Realtime.Player _loadedFor;

    /// <summary>
    /// Picks up where player 2 left off last session from the saved cosmetics setting. Saved indices
    /// are only used if the item exists and is unlocked, otherwise a random unlocked item of that
    /// category (the sash falls back to the first one instead).
    /// </summary>
    private static void Load(PersistentPlayerDataService svc)
    {
        var c = Customization.Instance;
        var idx = new int[Order.Length];
        // RemoveEmptyEntries means "1,,2" gives fewer than eight parts. That whole setting then
        // counts as unsaved.
        var parts = (Plugin.P2Cosmetics.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        var saved = parts.Length == Order.Length;

        for (var i = 0; i < Order.Length; i++)
        {
            var want = -1;
            // An unparsable entry becomes -1. When nothing is saved, want stays -1 and falls back
            // below.
            if (saved && !int.TryParse(parts[i].Trim(), out want)) want = -1;

            var options = c.GetList(Order[i]);
            if (Order[i] == Customization.Type.Medal)
            {
                // Only kept while all achievements are unlocked.
                idx[i] = want == 1 && AchievementManager.Instance.AllSixtyFourAchievementsUnlocked() ? 1 : 0;
            }
            else
            {
                // Falls back when the index is negative, out of range or locked. A missing list
                // entry passes Unity's bool check, so its index is kept.
                if (want < 0 || options == null || want >= options.Length || (options[want] && options[want].IsLocked))
                    want = Order[i] == Customization.Type.Sash ? 0 : c.GetRandomUnlockedIndex(Order[i]);
                idx[i] = want;
            }
        }

        var playerData = svc.GetPlayerData(SplitManager.P2Photon.ActorNumber);
        // If player 2 has no customisation yet, a fresh object is filled in.
        var data  = playerData.customizationData ?? new CharacterCustomizationData();
        data.currentSkin     = idx[0];
        data.currentAccessory= idx[1];
        data.currentEyes     = idx[2];
        data.currentMouth    = idx[3];
        data.currentOutfit   = idx[4];
        data.currentHat      = idx[5];
        data.currentSash     = idx[6];
        data.currentMedal    = idx[7];
        playerData.customizationData = data;
        svc.SetPlayerData(SplitManager.P2Photon, playerData);

        // Random first picks are written straight away, so they persist into the next session.
        if (!saved) Save();
        Plugin.Log.LogInfo($"Player 2 cosmetics {(saved ? "restored: " : "picked at random: ")}{Describe(data)}");
    }

    private static void Save()
    {
        var d = P2Data();
        if (d == null) return;
        // Uses the same comma format that Load parses. "none" is never written, because null
        // returns above.
        Plugin.P2Cosmetics.Value = Describe(d);
    }

    /// <summary>Player 2's current customisation, or null while there is no player 2.</summary>
    internal static CharacterCustomizationData P2Data()
    {
        var svc = GameHandler.GetService<PersistentPlayerDataService>();
        if (svc == null || SplitManager.P2Photon == null) return null;
        return svc.GetPlayerData(SplitManager.P2Photon.ActorNumber).customizationData;
    }

    internal static string Describe(CharacterCustomizationData d)
    {
        if (d == null) return "none";
        return $"{d.currentSkin},{d.currentAccessory},{d.currentEyes},{d.currentMouth},{d.currentOutfit},{d.currentHat},{d.currentSash},{d.currentMedal}";
    }

    /// <summary>For diagnostics: what the open passport actually shows vs what each player has saved.</summary>
    public static string Status()
    {
        var pm = PassportManager.instance;
        var svc = GameHandler.GetService<PersistentPlayerDataService>();
        var p1 = svc != null && PhotonNetwork.LocalPlayer != null
            ? Describe(svc.GetPlayerData(PhotonNetwork.LocalPlayer.ActorNumber).customizationData)
            : "?";
        return $"passport open={pm != null && pm.isOpen} p2owns={P2Owns} tab={(pm != null ? pm.activeType.ToString() : "?")} sel={(_selected != null ? _selected.name : "none")} p2=[{Describe(P2Data())}] p1=[{p1}] saved=[{Plugin.P2Cosmetics.Value}]";
    }

    private static void OnOpened(PassportManager pm)
    {
        // Player 2 owns the opening only while split screen is on; otherwise it is player 1's.
        var forP2 = P2Owns && SplitManager.Active;
        var c = forP2 ? SplitManager.P2Character : Character.localCharacter;
        if (c != null)
        {
            // Show the owning character's name and passport number.
            var name = c.characterName;
            if (pm.nameText != null) pm.nameText.text = name;
            if (pm.passportNumberText != null) pm.passportNumberText.text = PassportManager.GeneratePassportNumber(name);

            // Match the medal border to the owning character's medal.
            if (pm.medalButton != null && pm.medalButton.gameObject.activeSelf && c.refs.customization != null)
                pm.medalButton.border.color = c.refs.customization.currentMedal == 1
                    ? pm.activeBorderColor : pm.inactiveBorderColor;
        }

        // The layout is redone on every open, so the passport moves to the opener's half.
        Layout(pm, SplitManager.Active);

        Unselect();
        // Repeat state is reset so the first stick push acts immediately.
        _repeatAt = 0f;
        _lastDir = Vector2.zero;

        if (forP2) Plugin.Log.LogInfo("Player 2 opened their passport.");
    }

    /// <summary>
    /// Centres the passport in the half of the screen belonging to the player who opened it, scaled
    /// down to fit that half; without split screen it fills the whole screen again.
    /// </summary>
    private static void Layout(PassportManager pm, bool split)
    {
        if (pm == null || pm.uiObject == null) return;
        var canvas = pm.uiObject.GetComponentInChildren<Canvas>(true);
        if (canvas == null) return;

        // The first time, gather the canvas's children under one frame so they can be placed together.
        if (_frame == null)
        {
            // Without split screen and with no frame built, there is nothing to undo.
            if (!split) return;
            _frame = (RectTransform)new GameObject("SplitScreen Passport Frame", typeof(RectTransform))
            {
                layer = canvas.gameObject.layer,
            }.transform;
            _frame.SetParent(canvas.transform, false);

            void Reparent(Transform tr)
            {
                // The frame is already a child of the canvas, so it must not be parented to
                // itself.
                if (tr == _frame) return;
                tr.SetParent(_frame, false);
            }
            // Children are copied to a list first, because reparenting them while enumerating the
            // transform changes that enumeration.
            var kids = new List<Transform>();
            foreach (Transform t in canvas.transform) kids.Add(t);
            foreach (var t in kids) Reparent(t);
        }

        // Frame is placed in pixels of this canvas, which is whole-screen sized.
        var full = ((RectTransform)canvas.transform).rect.size;
        // The rect can be zero before the first layout pass; the reference size stands in until
        // then.
        if (full.x < 1f || full.y < 1f) full = new Vector2(ReferenceW, ReferenceH);

        var min = Vector2.zero;
        var max = Vector2.one;
        if (split)
        {
            var side = Plugin.SideBySide.Value;
            // P1 goes top in vertical mode, and the left-hand column side by side.
            if (P2Owns)
            {
                min = side ? new Vector2(0.5f, 0f) : new Vector2(0f, 0f);
                max = side ? new Vector2(1f, 1f)   : new Vector2(1f, 0.5f);
            }
            else
            {
                min = side ? new Vector2(0f, 0f)   : new Vector2(0f, 0.5f);
                max = side ? new Vector2(0.5f, 1f) : new Vector2(1f, 1f);
            }
        }

        // At 1920x1080 side by side, player 2 gets min (0.5,0) and max (1,1), so size is 960x1080.
        // Scale is min(1, 960/1280, 1080/720) = 0.75, and the centre is (0.75,0.5).
        var size = new Vector2(full.x * (max.x - min.x), full.y * (max.y - min.y));
        // Capped at 1, so the passport is shrunk but never enlarged.
        var scale = split ? Mathf.Min(1f, size.x / ReferenceW, size.y / ReferenceH) : 1f;
        var centre = (min + max) * 0.5f;

        _frame.anchorMin = centre;
        _frame.anchorMax = centre;
        _frame.pivot = new Vector2(0.5f, 0.5f);
        _frame.anchoredPosition = Vector2.zero;
        // Dividing by scale makes the scaled frame exactly cover the half. In the example:
        // 1280x1440 at 0.75 gives 960x1080.
        _frame.sizeDelta = size / scale;
        _frame.localScale = new Vector3(scale, scale, 1f);
    }

    private static void Unselect()
    {
        // Puts back the scale recorded before enlarging.
        if (_selected != null) _selected.transform.localScale = _selectedScale;
        _selected = null;
    }

    private static void Select(Selectable s)
    {
        // Reselecting the same control would enlarge it again on top of the existing scale.
        if (ReferenceEquals(s, _selected)) return;
        Unselect();
        _selected = s;
        if (s == null) return;
        _selectedScale = s.transform.localScale;
        s.transform.localScale = _selectedScale * ScaleUp;
    }

    private static bool Usable(Selectable s) =>
        s != null && s.gameObject.activeInHierarchy && s.IsInteractable();

    private static void Navigate(PassportManager pm)
    {
        var pad = SplitManager.Pad;
        // Input is ignored while the close animation runs.
        if (pad == null || pm.closing) return;

        // Start from the first option button, or else any usable control.
        if (!Usable(_selected))
        {
            Unselect();
            var first = pm.buttons != null && pm.buttons.Length > 0 && pm.buttons[0] != null ? pm.buttons[0].button : null;
            if (!Usable(first))
                foreach (var s in pm.uiObject.GetComponentsInChildren<Selectable>(false))
                    if (Usable(s)) { first = s; break; }
            Select(first);
        }

        if (pad.buttonEast.wasPressedThisFrame || pad.startButton.wasPressedThisFrame)
        {
            // Marks the close so that EatsPause keeps swallowing player 2's pause for two more
            // frames.
            _closedFrame = Time.frameCount;
            // Clear the pause press so Start doesn't also open the pause menu.
            if (SplitManager.P2Character != null) SplitManager.P2Character.input.pauseWasPressed = false;
            Unselect();
            pm.Close();
            Plugin.Log.LogInfo("Player 2 closed their passport.");
            return;
        }

        // The value is -1, 0 or +1; pressing both shoulders cancels out.
        var page = (pad.rightShoulder.wasPressedThisFrame ? 1 : 0) - (pad.leftShoulder.wasPressedThisFrame ? 1 : 0);
        if (page != 0 && pm.tabs != null && pm.tabs.Length > 0)
        {
            var cur = 0;
            for (var i = 0; i < pm.tabs.Length; i++)
                if (pm.tabs[i] != null && pm.tabs[i].type == pm.activeType) cur = i;
            // Wraps around: with five tabs and the current tab at 0, -1 gives (0-1+5)%5 = 4. If no
            // tab matches, cur stays 0.
            var next = (cur + page + pm.tabs.Length) % pm.tabs.Length;
            if (pm.tabs[next] != null) pm.tabs[next].SetTab();
            // Changing tab replaces the options, so the next frame picks the first one again.
            Unselect();
            return;
        }
        if (pad.rightTrigger.wasPressedThisFrame) { pm.PageNext(); Unselect(); return; }
        if (pad.leftTrigger.wasPressedThisFrame) { pm.PagePrev(); Unselect(); return; }

        if (pad.buttonSouth.wasPressedThisFrame && Usable(_selected))
        {
            // Buttons are clicked directly. Any other control receives a synthetic pointer click.
            var b = _selected as Button;
            if (b != null) b.onClick.Invoke();
            else if (EventSystem.current != null)
            {
                ExecuteEvents.Execute(_selected.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            }
            return;
        }

        var stick = pad.dpad.ReadValue();
        // The d-pad wins once its length reaches 0.5 (0.25 squared).
        if (stick.sqrMagnitude < 0.25f) stick = pad.leftStick.ReadValue();
        var dir = Vector2.zero;
        // Snaps to the dominant axis. An exact diagonal counts as vertical.
        if (stick.magnitude > StickDeadzone)
            dir = Mathf.Abs(stick.x) > Mathf.Abs(stick.y)
                ? new Vector2(Mathf.Sign(stick.x), 0f)
                : new Vector2(0f, Mathf.Sign(stick.y));

        // Releasing the stick clears the repeat, so the next push moves at once.
        if (dir == Vector2.zero) { _lastDir = dir; return; }
        var now = Time.unscaledTime;
        if (dir == _lastDir && now < _repeatAt) return;
        // A new direction waits 0.35 s before repeating, then repeats every 0.13 s. Unscaled time
        // keeps this working while the game is paused.
        _repeatAt = now + (dir == _lastDir ? RepeatSeconds : RepeatDelay);
        _lastDir = dir;

        if (_selected == null) return;
        var from = ScreenPos(_selected);
        Selectable pick = null;
        var best = float.MaxValue;
        foreach (var s in pm.uiObject.GetComponentsInChildren<Selectable>(false))
        {
            if (ReferenceEquals(s, _selected) || !Usable(s)) continue;
            var d = ScreenPos(s) - from;
            var along = Vector2.Dot(d, dir);
            // A candidate must be at least 4 pixels ahead in the pushed direction.
            if (along < 4f) continue;
            var off = (d - dir * along).magnitude;
            // Only candidates within a cone count: sideways offset at most 2.5 times the forward
            // distance.
            if (off > along * 2.5f) continue;
            // Sideways offset weighs double. At 100 ahead and 0 aside the score is 100; at 40
            // ahead and 40 aside it is 120, so the straight one wins.
            var score = along + off * 2f;
            if (score < best) { best = score; pick = s; }
        }
        if (pick != null) Select(pick);
    }

    /// <summary>Screen centre of a selectable, using its rect rather than its pivot (pivots differ).</summary>
    private static Vector2 ScreenPos(Selectable s)
    {
        var rt = (RectTransform)s.transform;
        var world = rt.TransformPoint(rt.rect.center);
        // A null camera returns the world x,y, which matches a screen-space overlay canvas.
        return RectTransformUtility.WorldToScreenPoint(null, world);
    }

    private static Vector2 _lastDir;
    private static float _repeatAt;

    private static RectTransform _frame;

    private static Selectable _selected;
    private static Vector3 _selectedScale;

    private const float ReferenceW = 1280f;
    private const float ReferenceH = 720f;
    private const float StickDeadzone = 0.55f;
    private const float ScaleUp = 1.18f;
    private const float RepeatDelay = 0.35f;
    private const float RepeatSeconds = 0.13f;
}
