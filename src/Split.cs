using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.ControllerSupport;
using Zorro.Core;

namespace PeakSplitScreen;

// Local split screen. The extra players are added to the room as simulated players, each
// with their own controller and input asset. Once all of them have a character, player
// one's camera rig and HUD are copied for every extra seat, each camera gets its part of
// the screen and each HUD is fitted into it. Playing 3D sounds are moved so that player
// one's listener hears them as the seat nearest to them would.

internal static class Split {
    /// <summary>
    /// Per-seat arrays are MaxPlayers + 1 long and indexed by seat; index 0 is never used.
    /// </summary>
    internal const int MaxPlayers = 4;

    // Actor[1] is player one; players two to four are simulated players in the same room.
    internal static readonly int[] Actor = new int[MaxPlayers + 1];

    internal static bool Active;
    internal static bool SwapRects;          // players one and two trade their parts of the screen
    internal static int Count;

    private static bool requested;
    private static bool vertical;

    private static readonly Gamepad[] pads = new Gamepad[MaxPlayers + 1];
    private static readonly Photon.Realtime.Player[] players = new Photon.Realtime.Player[MaxPlayers + 1];
    private static readonly InputActionAsset[] actions = new InputActionAsset[MaxPlayers + 1];
    private static readonly Character[] chars = new Character[MaxPlayers + 1];
    private static readonly Camera[] cams = new Camera[MaxPlayers + 1];

    // Where each source stood before it was last moved, and where it was moved to: a source
    // still standing where it was moved to is taken from where it stood before.
    private static readonly Dictionary<AudioSource, (Vector3 given, Vector3 placed)> heard = new Dictionary<AudioSource, (Vector3, Vector3)>();

    // The game's sound players, looked up again after a scene change or a view build.
    private static SFX_Player[] sfxPlayers;

    // The game's spawner, whose spawn state is reset when it is found.
    private static CharacterSpawner spawner;

    // Player one's PlayerInput, kept from switching control schemes while the session runs.
    private static PlayerInput playerInput;

    private static int repairing;          // bit per seat whose controller needs picking again
    private static float selectHeldSince = -1f; // when select was first seen down while idle

    // The spawner's spawn state, and what it is reset to.
    private static readonly string[] SpawnerFields = { "hasSpawnedPlayer", "isSpawningPlayer", "waitingForIslandInit", "_timeLastLocalSpawnStarted", "_frameMapHandlerStarted" };
    /// <summary>
    /// Matched to SpawnerFields by position, so both arrays must stay in the same order.
    /// </summary>
    private static readonly object[] SpawnerFresh = { false, false, false, 0f, -1 };
    private static int repairBegan;

    // The extra seats' copies of objects that outlive the scene; destroyed when the views
    // are rebuilt or the session ends.
    private static readonly List<GameObject> persistentClones = new List<GameObject>();

    // The boxes each HUD canvas's contents were moved into, with their canvas and the seat
    // they belong to, so they can be refitted when the layout or the window changes.
    private static readonly List<(RectTransform box, Canvas cv, int seat)> hudFrames = new List<(RectTransform, Canvas, int)>();

    // How HUD elements stood before they were moved, so they can be put back.
    private static readonly Dictionary<RectTransform, (Vector2 pos, Vector3 scale)> hudHome = new Dictionary<RectTransform, (Vector2, Vector3)>();
    private static readonly Dictionary<RectTransform, (Vector2 amin, Vector2 amax, Vector2 pivot, Vector2 pos, Vector3 scale, Quaternion rot)> barHome = new Dictionary<RectTransform, (Vector2, Vector2, Vector2, Vector2, Vector3, Quaternion)>();
    private static readonly Dictionary<HorizontalLayoutGroup, bool> promptLayouts = new Dictionary<HorizontalLayoutGroup, bool>();
    private static readonly Dictionary<RectTransform, (Vector2 amin, Vector2 amax, Vector2 pivot, Vector2 pos, TextAlignmentOptions align)> hintHome = new Dictionary<RectTransform, (Vector2, Vector2, Vector2, Vector2, TextAlignmentOptions)>();
    private static readonly Vector3[] corners = new Vector3[4];

    // Screen size and swap when the HUDs were last fitted, so a resized window or a swap is found
    // without waiting for the next view rebuild.
    private static Vector2Int hudScreen;
    private static bool hudSwapped;

    internal static void Request(List<Gamepad> controllers, bool v)
    {
        // More than four controllers: the extras are ignored.
        Count = Mathf.Clamp(controllers.Count, 2, MaxPlayers);
        // Seats beyond Count have no pad.
        for (int i = 1; i <= MaxPlayers; i++) pads[i] = i <= Count ? controllers[i - 1] : null;
        vertical = v;
        requested = true;
    }

    // The stamina bar's upright layout is logged once.
    internal static bool LoggedBar;
    internal const float NarrowSlots = 0.62f;
    internal const float NarrowBar = 1.2f;          // a view narrower than this many heights gets the narrow layout; also the upright bar's largest scale
    internal const float EdgeBarLength = 0.5f;      // how much of the height the upright bar may take
    internal const float EdgeMargin = 28f, EdgeBottom = 150f; // how far the upright bar sits from the side and from the bottom
    /// <summary>
    /// Scale and height above the bottom edge of the slot row in a narrow view.
    /// </summary>
    internal const float MiddleSlotsScale = 0.9f;
    internal const float MiddleSlotsUp = 58f;
    /// <summary>
    /// Gap between a slot and its hint, in the slot row's units.
    /// </summary>
    internal const float HintGap = 4f;

    // What the hints under the slot row should say for whoever is asking.
    internal static string RepairText =>
        Active && repairing != 0 ? string.Format("Player {0}: press A on your controller", NextMissing()) : null;

    internal static int P1Actor => Actor[1];

    internal static Character CharOf(int seat) => seat == 1 ? Character.localCharacter : chars[seat];

    /// <summary>
    /// Skip(2) passes index 0 and seat 1. Take(Count - 1) then covers seats 2 to Count; for three
    /// players, that is indices 2 and 3.
    /// </summary>
    internal static bool AllSpawned => Count >= 2 && chars.Skip(2).Take(Count - 1).All(c => c);

    internal static bool AnyExtraSpawned => chars.Skip(2).Take(Count - 1).Any(c => c);

    internal static bool HasChar(int seat) => chars[seat];

    /// <summary>
    /// Even before a session starts, player one is reported.
    /// </summary>
    internal static string SpawnReport() => string.Join(", ", Enumerable.Range(1, Math.Max(Count, 1))
        .Select(k => string.Format("player {0} {1}", k, CharOf(k) ? "there" : "missing")));

    internal static void Tick()
    {
        try
        {
            // Between frames the game should be running as player one; if it is not, it is
            // switched back first.
            if (Ctx.Cur != 1)
            {
                Debug.LogWarning(string.Format("[SplitScreen] was still running as player {0} between frames; switched back", Ctx.Cur));
                Ctx.Enter(1);
            }

            if (Active)
            {
                // Leaving the room or going back to the title scene ends the session.
                if (!PhotonNetwork.InRoom || SceneManager.GetActiveScene().name == "Title") Stop();
                else Run();
            }
            else if (requested && PhotonNetwork.OfflineMode && PhotonNetwork.InRoom && Character.localCharacter)
            {
                // Cleared before Begin, so a Begin that throws is not retried every frame.
                requested = false;
                Begin();
            }
        }
        catch (Exception e) { Debug.LogError("[SplitScreen] " + e); }
    }

    // Which seat a networked actor number belongs to (1..Count), 0 if it is not ours.

    internal static int SeatOf(int actor)
    {
        for (int i = 1; i <= Count; i++) if (Actor[i] == actor) return i;
        return 0;
    }

    private static void Begin()
    {
        Room room = PhotonNetwork.CurrentRoom;
        Actor[1] = PhotonNetwork.LocalPlayer.ActorNumber;
        // Simulated actors take numbers above every actor already in the room, so none collides
        // with a real one. With only actor 1 present, seats 2 to 4 get 2, 3 and 4.
        int next = room.Players.Keys.Max() + 1;

        // Photon's Player constructor taking (name, actor number, bool) is reached by reflection.
        // The resulting players exist only locally and are never announced through the server.
        var ctorPlayer = AccessTools.Constructor(typeof(Photon.Realtime.Player), new[] { typeof(string), typeof(int), typeof(bool) });

        for (int seat = 2; seat <= Count; seat++)
        {
            // Each player's input gets its own asset, holding only their pad.
            actions[seat] = UnityEngine.Object.Instantiate(InputSystem.actions);
            actions[seat].devices = new InputDevice[] { pads[seat] };
            actions[seat].Enable();
            Actor[seat] = next++;
            players[seat] = (Photon.Realtime.Player)ctorPlayer.Invoke(new object[] { "Player " + seat, Actor[seat], false });
            // Each simulated player gets its own UserId, distinct per seat.
            AccessTools.PropertySetter(typeof(Photon.Realtime.Player), "UserId").Invoke(players[seat], new[] { "splitscreen-player-" + seat });
        }

        PinPlayer1();
        Ctx.Begin(Count, players, actions);
        Active = true;

        FindSpawner();

        // The room's callback targets are told of each join by hand, as a real join would tell
        // them.
        var roomCallbackTargets = (IEnumerable)AccessTools.Field(typeof(LoadBalancingClient), "InRoomCallbackTargets")
            .GetValue(PhotonNetwork.NetworkingClient);
        for (int seat = 2; seat <= Count; seat++)
        {
            room.AddPlayer(players[seat]);
            // The list is copied first, so a target that registers or unregisters during its
            // callback cannot break the loop. Each target's exception is caught, so one failure
            // does not keep the others from hearing of the join.
            foreach (var target in roomCallbackTargets.Cast<IInRoomCallbacks>().ToList())
                try { target.OnPlayerEnteredRoom(players[seat]); }
                catch (Exception e) { Debug.LogWarning(string.Format("[SplitScreen] {0} on join of player {1}: {2}", target.GetType().Name, seat, e.Message)); }
        }
        Debug.Log("[SplitScreen] started: " + Count + " players, " + string.Join(", ",
            Enumerable.Range(1, Count).Select(k => string.Format("player {0} actor {1} on {2}", k, Actor[k], pads[k].displayName)))
            + (Count == 2 ? (vertical ? ", vertical split" : ", horizontal split")
                : Count == 3 ? (vertical ? ", three columns" : ", one on top") : ""));
    }

    // A new scene: the views belonged to the old one and are built again once every
    // player has a character there.
    internal static void SceneChanged()
    {
        if (!Active) return;
        Ctx.DropViews();
        DropPersistentClones();
        Owners.Roots.Clear();
        Array.Clear(cams, 0, cams.Length);
        sfxPlayers = null;
        PerView.Reset();
        Debug.Log("[SplitScreen] new scene: cameras and HUDs will be rebuilt");
    }

    // Every playing 3D sound is moved so that player one's listener hears it as the seat
    // nearest to it would: placed relative to player one's camera as it stands relative to
    // that seat's camera.
    internal static void Hearing()
    {
        if (!Active || !ViewsReady) return;

        if (sfxPlayers == null)
        {
            // The source map is emptied along with the list, so entries for sources from the old
            // list go.
            sfxPlayers = UnityEngine.Object.FindObjectsByType<SFX_Player>(FindObjectsSortMode.None);
            heard.Clear();
        }

        Transform head = cams[1].transform;
        foreach (SFX_Player player in sfxPlayers)
        {
            if (!player) continue;
            foreach (SFX_Player.SFX_Source source in player.sources)
            {
                var audio = source.source;
                // 2D sources are not positioned by distance, so moving them would change nothing.
                if (!audio || !source.isPlaying || audio.spatialBlend <= 0f) continue;

                Vector3 current = audio.transform.position;
                // The game moves a source only when it wants a new position. If the source still
                // stands where it was placed last frame, it has not been moved since, so its real
                // position is the one remembered. Otherwise the game moved it, and the current
                // position is the real one.
                Vector3 given = heard.TryGetValue(audio, out var last) && (last.placed - current).sqrMagnitude < 1e-6f ? last.given : current;
                int who = NearestSeat(given);
                Transform view = cams[who].transform;
                // The offset from the chosen seat's camera is put into that camera's local frame,
                // then turned back into world space from player one's camera. A sound 3 m ahead of
                // seat 2's camera ends up 3 m ahead of player one's camera. Seat one's sounds are
                // left where they are.
                Vector3 placed = who == 1 ? given : head.position + head.rotation * (Quaternion.Inverse(view.rotation) * (given - view.position));
                audio.transform.position = placed;
                heard[audio] = (given, placed);
            }
        }
    }

    // The seat nearest a world position is who hears it, ties to the lowest seat.
    internal static int NearestSeat(Vector3 p)
    {
        // If no camera is found, seat one hears it.
        int best = 1; float bestD = float.MaxValue;
        for (int i = 1; i <= Count; i++)
        {
            if (!cams[i]) continue;
            float d = (cams[i].transform.position - p).sqrMagnitude;
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    // That seat's wheel stick, read from the NavigateWheel action of their own asset.
    internal static Vector2 WheelVector(int seat)
    {
        if (!ActionsOf(seat)) return Vector2.zero;
        // The action is fetched once, and again when the seat's asset has been replaced.
        if (wheelActions[seat] == null || wheelActions[seat].actionMap?.asset != ActionsOf(seat))
            wheelActions[seat] = ActionsOf(seat).FindAction("NavigateWheel");
        return wheelActions[seat]?.ReadValue<Vector2>() ?? Vector2.zero;
    }
    private static readonly InputAction[] wheelActions = new InputAction[MaxPlayers + 1];

    // ---------------------------------------------------------------- copies

    internal static bool ViewsReady
    {
        // Needs every seat's camera and at least two players, so it is false after Stop.
        get { for (int i = 1; i <= Count; i++) if (!cams[i]) return false; return Count >= 2; }
    }

    internal static Camera CamOf(int seat) => cams[seat];

    // Which input that seat's player acts from: player one the game's own asset, extra
    // players their own.

    internal static InputActionAsset ActionsOf(int seat) => seat == 1 ? InputSystem.actions : actions[seat];

    // The seat a camera belongs to, 0 if it is not one of the session's cameras.
    internal static int SeatOfCamera(Camera c)
    {
        for (int seat = 1; seat <= Count; seat++) if (cams[seat] == c) return seat;
        return 0;
    }

    // The seat a character's networked owner belongs to, 0 if it is not one of the
    // session's players.
    internal static int SeatOfChar(Character c)
    {
        if (!c || !c.photonView) return 0;
        return SeatOf(c.photonView.OwnerActorNr);
    }

    internal static Photon.Realtime.Player PlayerOf(int seat) => seat == 1 ? PhotonNetwork.LocalPlayer : players[seat];

    internal static void ExtraCamerasEnabled(bool on)
    {
        for (int seat = 2; seat <= Count; seat++)
            if (cams[seat]) cams[seat].enabled = on;
    }

    internal static string CameraReport() => !ViewsReady
        ? "cameras not made"
        : string.Join(", ", Enumerable.Range(1, Count).Select(k => string.Format("player {0} camera {1}", k, cams[k].rect)));

    // --------------------------------------------------------------- layout

    // Each seat's part of the screen, in viewport coordinates from the bottom left.

    private static Rect RectFor(int seat)
    {
        // Only seats one and two trade places; seats three and four keep their own rects.
        if (SwapRects && seat <= 2) seat = 3 - seat;
        if (Count == 2)
        {
            // Side by side when vertical, one above the other otherwise.
            if (!vertical) return new Rect(0f, (seat == 1 ? 0.5f : 0f), 1f, 0.5f);
            return new Rect(seat == 1 ? 0f : 0.5f, 0f, 0.5f, 1f);
        }
        if (Count == 3)
        {
            if (!vertical)
                return seat switch
                {
                    1 => new Rect(0f, 0.5f, 1f, 0.5f),
                    2 => new Rect(0f, 0f, 0.5f, 0.5f),
                    _ => new Rect(0.5f, 0f, 0.5f, 0.5f),
                };
            // Three columns from the left.
            return new Rect((seat - 1) / 3f, 0f, 1f / 3f, 1f);
        }
        // 1 and 2 across the top, 3 and 4 along the bottom.
        return new Rect(((seat - 1) % 2) * 0.5f, seat <= 2 ? 0.5f : 0f, 0.5f, 0.5f);
    }

    // The game's spawner, with its spawn state reset when it is first found.
    private static void FindSpawner()
    {
        // The reset happens only when a spawner is newly found, that is, when none is held or the
        // held one was destroyed.
        if (!spawner && (spawner = UnityEngine.Object.FindAnyObjectByType<CharacterSpawner>()))
            Ctx.SetInstanceFields(spawner, SpawnerFields, SpawnerFresh);
    }

    // Player one's input is held to their own pad: the game's actions asset listens to it
    // alone and the PlayerInput no longer switches control schemes by itself.

    private static void PinPlayer1()
    {
        playerInput = UnityEngine.Object.FindAnyObjectByType<InputHandler>()?.PlayerInput;
        if (playerInput)
        {
            playerInput.neverAutoSwitchControlSchemes = true;
            try { if (pads[1] != null && pads[1].added) playerInput.SwitchCurrentControlScheme("Gamepad", pads[1]); }
            catch (Exception e) { Debug.LogWarning("[SplitScreen] could not give player 1 their controller: " + e.Message); }
        }
        InputSystem.actions.devices = new InputDevice[] { pads[1] };
    }

    private static bool Player1Pinned()
        => InputSystem.actions.devices is { Count: 1 } d && d[0] == pads[1];

    // Each InputAction field of CharacterInput is pointed at the same action, by id, in
    // that seat's asset.
    internal static void UseActionsOf(int seat)
    {
        InputActionAsset mine = actions[seat];
        if (!mine) return;
        // Only static fields are changed. Actions already from the seat's asset are left alone,
        // and nulls in arrays stay null.
        foreach (var field in typeof(CharacterInput).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
        {
            object value = field.GetValue(null);
            if (value is InputAction a)
            {
                if (a.actionMap?.asset != mine)
                    field.SetValue(null, mine.FindAction(a.id));
                continue;
            }
            if (value is InputAction[] array)
                field.SetValue(null, array.Select(x => x != null && x.actionMap?.asset != mine
                    ? mine.FindAction(x.id) : x).ToArray());
        }
    }

    // --------------------------------------------------------------- views

    private static void WatchControllers()
    {
        if (repairing == 0)
        {
            int gone = 0;
            // Bit n stands for seat n, and bit 0 is never used. For three players, all = 0b1110 =
            // 14.
            for (int seat = 1; seat <= Count; seat++) if (pads[seat] == null || !pads[seat].added) gone |= 1 << seat;
            bool held = Gamepad.all.Any(p => p.selectButton.isPressed);
            if (!held) selectHeldSince = -1f;
            else if (selectHeldSince < 0f) selectHeldSince = Time.realtimeSinceStartup;
            // Holding select for two seconds asks every player to pick their controller again.
            if (held && Time.realtimeSinceStartup - selectHeldSince > 2f)
            {
                selectHeldSince = float.MaxValue;
                int all = 0;
                for (int seat = 1; seat <= Count; seat++) all |= 1 << seat;
                StartRepair(all, "refresh asked for");
            }
            else if (gone != 0) StartRepair(gone, "controller lost");
            return;
        }

        // Wait a frame after each change, so one press is not counted twice.
        if (Time.frameCount <= repairBegan + 1) return;

        int waitingSeat = NextMissing();
        foreach (var pad in Gamepad.all)
        {
            if (!pad.buttonSouth.wasPressedThisFrame) continue;
            bool taken = false;
            // A pad already held by a seat not under repair cannot be taken. Pads of seats still
            // waiting can be.
            for (int i = 1; i <= Count; i++) if (i != waitingSeat && (repairing & (1 << i)) == 0 && pads[i] == pad) taken = true;
            if (taken) continue;

            pads[waitingSeat] = pad;
            repairing &= ~(1 << waitingSeat);
            // Seat one listens through the game's global asset and PlayerInput, so it is pinned
            // rather than given devices directly.
            if (waitingSeat == 1) PinPlayer1(); else actions[waitingSeat].devices = new[] { (InputDevice)pad };
            Debug.Log(string.Format("[SplitScreen] player {0} now on {1}", waitingSeat, pad.displayName));
            repairBegan = Time.frameCount; // one at a time is enough
            return;
        }
    }

    private static int NextMissing()
    {
        // Seats are asked in order, lowest first. Returns 0 when none is waiting.
        for (int seat = 1; seat <= Count; seat++) if ((repairing & (1 << seat)) != 0) return seat;
        return 0;
    }

    private static void StartRepair(int seats, string why)
    {
        repairing = seats;
        repairBegan = Time.frameCount;
        Debug.Log(string.Format("[SplitScreen] {0}: pairing again from player {1}", why, NextMissing()));
    }

    private static void Run()
    {
        WatchControllers();

        // Player one's pad is pinned again whenever something else changed the asset's devices.
        if (pads[1] != null && pads[1].added && !Player1Pinned()) PinPlayer1();
        FindSpawner();

        for (int seat = 2; seat <= Count; seat++)
        {
            Character old = chars[seat];
            // Re-read every frame, so a character that goes away makes the seat null again.
            chars[seat] = PlayerHandler.TryGetCharacter(Actor[seat], out var c) ? c : null;
            if (chars[seat] && !old)
            {
                Debug.Log(string.Format("[SplitScreen] player {0} spawned: {1}", seat, chars[seat].name));
                // The extra characters' sounds become 2D. Hearing skips any source whose
                // spatialBlend is 0, so these are never repositioned.
                foreach (var a in chars[seat].GetComponentsInChildren<AudioSource>(true)) a.spatialBlend = 0f;
                // The voice recorder follows the local character; a copy on an extra seat
                // would transmit as well.
                foreach (var mb in chars[seat].GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb && mb.GetType().Name == "Recorder") mb.enabled = false;
            }
        }

        Outfits.Keep();
        if (!ViewsReady && AllSpawned) Views();

        if (!ViewsReady) return;
        // The rects are set every frame, so SwapRects takes effect at once.
        for (int seat = 1; seat <= Count; seat++)
        {
            cams[seat].rect = RectFor(seat);
        }
        RefitHuds();
    }

    // Builds a camera and HUD for every extra seat by copying player one's camera rig, HUD
    // and a few singletons, with the statics those hold filled in per seat.
    private static void Views()
    {
        if (Ctx.Cur != 1) return;

        var cam = MainCamera.instance;
        var gui = GUIManager.instance;
        if (!cam || !gui) return;

        Ctx.DropViews();
        Owners.Roots.Clear();

        var mover = Singleton<MainCameraMovement>.Instance;
        // The rig root is the camera mover when the camera hangs under it. Otherwise the camera's
        // own object is the root.
        GameObject rig = mover && cam.transform.IsChildOf(mover.transform)
            ? mover.gameObject : cam.gameObject;
        var heads = new List<GameObject> { rig, gui.gameObject };
        // A mover outside the rig is copied as a head of its own.
        if (mover && !mover.transform.IsChildOf(rig.transform)) heads.Add(mover.gameObject);

        DropPersistentClones();
        // Heads from this index on are extra singletons. Their copies go into persistentClones and
        // are destroyed on rebuild or stop.
        int extrasFrom = heads.Count;

        foreach (var extra in new Component[] { GamefeelHandler.instance, Transitions.instance })
            if (extra && !heads.Any(r => extra.transform.IsChildOf(r.transform))) heads.Add(extra.gameObject);

        var inter = Interaction.instance;
        // Interaction is not instantiated. It gets a bare component copy, and its statics are
        // collected like the heads'.
        bool copyInteraction = inter && !heads.Any(r => inter.transform.IsChildOf(r.transform));

        var fields = Ctx.ComponentStatics(heads.Select(r => r.transform).Concat(copyInteraction ? new[] { inter.transform } : Array.Empty<Transform>()));
        var values = new object[MaxPlayers + 1][];
        values[1] = fields.Select(f => f.GetValue(null)).ToArray();

        cams[1] = cam.GetComponent<Camera>();
        hudFrames.Clear();
        HudTo(gui.gameObject, 1, cams[1]);
        for (int index = extrasFrom; index < heads.Count; index++) HudTo(heads[index], 1, cams[1]);
        PerView.SetSeatObjects(1, heads);

        // The heads are copied one seat at a time, with the statics emptied first, so the
        // copies fill them with their own instances.
        {
            for (int seat = 2; seat <= Count; seat++)
            {
                Ctx.Enter(seat);
                foreach (var f in fields) f.SetValue(null, null);

                var roots = heads.Select(r =>
                {
                    var copy = UnityEngine.Object.Instantiate(r, r.transform.parent);
                    copy.name = r.name + " (Player " + seat + ")";
                    return copy;
                }).ToList();
                if (copyInteraction) roots.Add(CopyComponent(inter, seat));
                foreach (var r in roots) Owners.Roots[r.transform] = seat;
                // The statics now hold this seat's copies.
                values[seat] = fields.Select(f => f.GetValue(null)).ToArray();

                Ctx.Enter(1);
                // roots[0] is always the rig copy and roots[1] the HUD copy, matching the order of
                // heads.
                cams[seat] = roots[0].GetComponentInChildren<MainCamera>(true)?.GetComponent<Camera>();

                // Only player one's camera keeps its listener.
                foreach (var listener in roots[0].GetComponentsInChildren<AudioListener>(true)) listener.enabled = false;

                HudTo(roots[1], seat, cams[seat]);
                for (int index = extrasFrom; index < heads.Count; index++)
                {
                    HudTo(roots[index], seat, cams[seat]);
                    persistentClones.Add(roots[index]);
                }

                PerView.SetSeatObjects(seat, roots);
            }
        }

        // Player one's instances restored to the statics.
        for (int f = 0; f < fields.Count; f++) fields[f].SetValue(null, values[1][f]);
        Owners.Clear();

        Ctx.AddViews(fields, values);
        PerView.CollectOverlays();
        foreach (var f in hudFrames) NarrowLayout(f.cv.GetComponentInParent<GUIManager>(true), RectFor(f.seat));

        sfxPlayers = null;
        Debug.Log(string.Format("[SplitScreen] cameras and HUDs ready for {0} players", Count));
    }

    private static void DropPersistentClones()
    {
        foreach (var clone in persistentClones) if (clone) UnityEngine.Object.Destroy(clone);
        persistentClones.Clear();
    }

    // A bare copy of one component: a new object beside it, with the component's fields
    // copied over.
    private static GameObject CopyComponent(Component src, int seat)
    {
        var copy = new GameObject(src.name + " (Player " + seat + ")");
        copy.transform.SetParent(src.transform.parent, false);
        var component = copy.AddComponent(src.GetType());
        // Fields are copied from the concrete type down to, but not including, MonoBehaviour.
        // Reference fields end up shared with the source.
        for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (var field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                field.SetValue(component, field.GetValue(src));
        return copy;
    }

    // Gives a seat's HUD canvases to that seat: a camera canvas draws through the seat's
    // camera, an overlay canvas has its contents moved into a box fitted to the seat's part
    // of the screen. A canvas nested in another one goes with its ancestor; world canvases,
    // the boarding pass and the options window stay as they are.
    private static void HudTo(GameObject root, int seat, Camera cam)
    {
        foreach (var cv in root.GetComponentsInChildren<Canvas>(true))
        {
            Transform parent = cv.transform.parent;
            // A nested canvas is skipped; its ancestor's handling covers it.
            if (parent && parent.GetComponentInParent<Canvas>(true)) continue;
            if (cv.renderMode == RenderMode.WorldSpace || cv.GetComponent<BoardingPass>() || cv.GetComponent<CustomOptionsWindow>()) continue;

            if (cv.renderMode == RenderMode.ScreenSpaceCamera)
            {
                // A camera canvas is retargeted only if it had no camera or drew through a
                // MainCamera. A canvas on another camera keeps it.
                if (cam && (!cv.worldCamera || cv.worldCamera.GetComponent<MainCamera>())) cv.worldCamera = cam;
                continue;
            }

            // An existing box is reused, so a second call does not nest boxes.
            var box = cv.transform.Find("SplitView") as RectTransform;
            if (!box)
            {
                box = new GameObject("SplitView", typeof(RectTransform)).GetComponent<RectTransform>();
                var children = new List<Transform>();
                // Children are listed before being moved, because reparenting changes the
                // transform being iterated.
                foreach (Transform child in cv.transform) children.Add(child);
                box.SetParent(cv.transform, false);
                foreach (var child in children) child.SetParent(box, false);
            }
            hudFrames.Add((box, cv, seat));
            FitHud(box, cv, RectFor(seat));
        }
        // The screen size and swap are recorded so RefitHuds can spot a later resize or swap.
        hudScreen = new Vector2Int(Screen.width, Screen.height);
        hudSwapped = SwapRects;
    }

    // Places the box on its part of the screen, scaled as the canvas would scale for a
    // screen of that size.
    private static void FitHud(RectTransform box, Canvas cv, Rect r)
    {
        Vector2 screen = new Vector2(Screen.width, Screen.height);
        Vector2 size = new Vector2(r.width * screen.x, r.height * screen.y);
        var scaler = cv.GetComponent<CanvasScaler>();
        float full = ScaleFor(scaler, screen);
        float part = ScaleFor(scaler, size);
        // The pivot and both anchors sit at the seat rect's bottom-left corner, so the box grows
        // up and right from there.
        box.anchorMin = box.anchorMax = new Vector2(r.x, r.y);
        box.pivot = Vector2.zero;
        box.anchoredPosition = Vector2.zero;
        // The box is scaled relative to the canvas's full-screen scale, so its on-screen size
        // comes out as the seat's pixel size. Example: 1920x1080 screen, reference 1920x1080,
        // match 0.5, seat 1920x540. Then full = 1 and part = 2^lerp(0, -1, 0.5) ≈ 0.707. The box
        // scale is 0.707 and sizeDelta is about 2715x764. The HUD therefore lays out as on a full
        // canvas of that shape.
        box.localScale = Vector3.one * (part / full);
        box.sizeDelta = size / part;
    }

    // The scale a CanvasScaler gives for a screen of the given size.
    private static float ScaleFor(CanvasScaler s, Vector2 size)
    {
        // Only ScaleWithScreenSize depends on the size. Other modes give the scaler's constant
        // factor, and a canvas without a scaler gives 1.
        if (!s || s.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) return s ? s.scaleFactor : 1f;
        Vector2 reference = s.referenceResolution;
        switch (s.screenMatchMode)
        {
            case CanvasScaler.ScreenMatchMode.Expand:
                // These match CanvasScaler's own rules. Example: 1920x540 against a 1920x1080
                // reference gives 0.5 under Expand and 1 under Shrink.
                return Mathf.Min(size.x / reference.x, size.y / reference.y);
            case CanvasScaler.ScreenMatchMode.Shrink:
                return Mathf.Max(size.x / reference.x, size.y / reference.y);
            default:
                // Width and height ratios are blended in log2 space, so a match of 0.5 gives their
                // geometric mean.
                float w = Mathf.Log(size.x / reference.x, 2f);
                float h = Mathf.Log(size.y / reference.y, 2f);
                return Mathf.Pow(2f, Mathf.Lerp(w, h, s.matchWidthOrHeight));
        }
    }

    // Every 30 frames the narrow layout is applied again; after a window resize or a swap the
    // boxes are refitted.
    private static void RefitHuds()
    {
        if (Time.frameCount % 30 == 0)
        {
            // Destroyed boxes and canvases are dropped before use.
            hudFrames.RemoveAll(f => !f.box || !f.cv);
            foreach (var f in hudFrames) NarrowLayout(f.cv.GetComponentInParent<GUIManager>(true), RectFor(f.seat));
        }
        if (hudScreen.x == Screen.width && hudScreen.y == Screen.height && hudSwapped == SwapRects) return;
        hudFrames.RemoveAll(f => !f.box || !f.cv);
        foreach (var f in hudFrames) FitHud(f.box, f.cv, RectFor(f.seat));
        hudScreen = new Vector2Int(Screen.width, Screen.height);
        hudSwapped = SwapRects;
    }

    private static void NarrowLayout(GUIManager g, Rect r)
    {
        if (!g) return;
        // The view's size in pixels is compared against its height times 1.2. On 1920x1080, two
        // side-by-side views are 960 wide against 1296, so they are narrow. Two stacked views are
        // 1920 against 648, and quadrants are 960 against 648; neither is narrow. Three columns
        // are 640 against 1296, so they are narrow.
        bool narrow = r.width * Screen.width < r.height * Screen.height * NarrowBar;
        RectTransform bar = g.bar ? g.bar.transform.parent as RectTransform : null;
        RectTransform slots = g.items != null && g.items.Length != 0 && g.items[0] ? g.items[0].transform.parent as RectTransform : null;
        // The bar goes to the right edge only in a two-player view that reaches the screen's right
        // side. The 0.999 allows for float rounding.
        EdgeBar(bar, narrow, Count == 2 && r.xMax >= 0.999f);
        MiddleSlots(slots, narrow);
    }

    // In a narrow view the stamina bar stands upright at the left edge, or the right one
    // for the view on the right.
    private static void EdgeBar(RectTransform rt, bool narrow, bool right)
    {
        if (!rt) return;
        // The first layout seen is kept as home. Later narrow passes never overwrite it, so
        // restoring always returns to the original.
        if (!barHome.TryGetValue(rt, out var home))
            barHome[rt] = home = (rt.anchorMin, rt.anchorMax, rt.pivot, rt.anchoredPosition, rt.localScale, rt.localRotation);
        if (!narrow)
        {
            SetRect(rt, home.amin, home.amax, home.pivot, home.pos, home.scale, home.rot);
            return;
        }

        var parent = rt.parent as RectTransform;
        float height = parent ? parent.rect.height : 1080f;
        Vector2 size = rt.rect.size;
        // The bar's width becomes its height once it stands upright. It may take half the parent's
        // height, and its scale never goes above NarrowBar. Example: parent 1080 high, bar 600
        // wide gives min(1.2, 0.5 * 1080 / 600) = 0.9. Max(1, …) keeps a zero width from dividing
        // by zero.
        float scale = Mathf.Min(NarrowBar, EdgeBarLength * height / Mathf.Max(1f, size.x));
        Vector2 corner = right ? new Vector2(1f, 0f) : Vector2.zero;
        SetRect(rt, corner, corner, Vector2.zero, rt.anchoredPosition, Vector3.one * scale, Quaternion.Euler(0f, 0f, 90f));

        var stamina = rt.GetComponentInChildren<StaminaBar>(true);
        // In the bar's local space, the upright bar's length runs along y. After the 90° turn,
        // local y points to screen left, so a point at local y lands at pos.x - y * scale. On the
        // left, pos.x = margin + high * scale puts the leftmost visible part at the margin. On the
        // right, pos.x = -margin + low * scale puts the rightmost visible part the same distance
        // inside the right edge.
        var (low, high) = LocalRange(rt, stamina ? stamina.transform : rt, false);
        // If no graphic is visible, the bar's whole rect height is used instead.
        if (low > high) { low = 0f; high = size.y; }
        Vector2 pos = right ? new Vector2(-EdgeMargin + low * scale, EdgeBottom) : new Vector2(EdgeMargin + high * scale, EdgeBottom);
        SetRect(rt, corner, corner, Vector2.zero, pos, Vector3.one * scale, Quaternion.Euler(0f, 0f, 90f));

        if (!LoggedBar)
        {
            LoggedBar = true;
            Debug.Log(string.Format("[SplitScreen] upright stamina bar: group {0} {1} in {2} {3}, scale {4:0.00}; parts: ",
                    rt.name, size, parent?.name, parent is null ? (Vector2?)null : parent.rect.size, scale)
                + string.Join(", ", rt.GetComponentsInChildren<RectTransform>(true).Where(c => c.parent == rt)
                    .Select(c => string.Format("{0} {1} at {2}", c.name, c.rect.size, c.anchoredPosition))));
        }
    }

    // In a narrow view the slot row is made smaller and centred above the bottom edge,
    // with its hints below the slots.
    private static void MiddleSlots(RectTransform rt, bool narrow)
    {
        if (!rt) return;
        if (!barHome.TryGetValue(rt, out var home))
            barHome[rt] = home = (rt.anchorMin, rt.anchorMax, rt.pivot, rt.anchoredPosition, rt.localScale, rt.localRotation);
        if (!narrow)
        {
            SetRect(rt, home.amin, home.amax, home.pivot, home.pos, home.scale, home.rot);
            SlotHints(rt, false);
            PadPrompts(rt, false);
            return;
        }

        Vector2 bottom = new Vector2(0.5f, 0f);
        SetRect(rt, bottom, bottom, bottom, rt.anchoredPosition, Vector3.one * MiddleSlotsScale, home.rot);
        var (low, high) = LocalRange(rt, rt, true);
        // The row is shifted by the centre of its visible slots, so the visible part is centred
        // rather than the rect. With nothing visible, no shift is applied.
        float middle = low > high ? 0f : (low + high) / 2f;
        SetRect(rt, bottom, bottom, bottom, new Vector2(-middle * MiddleSlotsScale, MiddleSlotsUp), Vector3.one * MiddleSlotsScale, home.rot);
        SlotHints(rt, true);
        PadPrompts(rt, true);
    }

    // The controller prompts beside the slot row are placed under their slots.
    private static void PadPrompts(RectTransform row, bool narrow)
    {
        var prompts = row.parent ? (row.parent.Find("ControllerPrompts") ?? row.parent.Find("Controller-Prompts")) as RectTransform : null;
        if (!prompts) return;

        var layout = prompts.GetComponent<HorizontalLayoutGroup>();
        // The layout's own enabled state is saved once. It is disabled in narrow views because a
        // HorizontalLayoutGroup would move the icons back.
        if (layout && !promptLayouts.ContainsKey(layout)) promptLayouts[layout] = layout.enabled;
        if (!narrow)
        {
            if (layout && layout.enabled != promptLayouts[layout]) layout.enabled = promptLayouts[layout];
            return;
        }
        if (layout && layout.enabled) layout.enabled = false;

        // The i-th active slot is paired with the i-th prompt icon, both in sibling order. Extra
        // icons or slots are left alone.
        var slots = row.Cast<Transform>()
            .Where(t => t.gameObject.activeSelf && t.GetComponent<InventoryItemUI>() && t.name.StartsWith("UI_InventoryItem") && !t.name.Contains("Temporary"))
            .OrderBy(t => t.GetSiblingIndex()).Cast<RectTransform>().ToList();
        var icons = prompts.Cast<Transform>()
            .Where(t => t.GetComponent<InputIcon>())
            .OrderBy(t => t.GetSiblingIndex()).Cast<RectTransform>().ToList();

        var c = new Vector3[4];
        for (int i = 0; i < icons.Count && i < slots.Count; i++)
        {
            slots[i].GetWorldCorners(c);
            float x = (c[0].x + c[2].x) / 2f;
            float slotBottom = c[0].y;
            icons[i].GetWorldCorners(c);
            float half = (c[2].y - c[0].y) / 2f;
            // The icon is centred under its slot, with its top HintGap below the slot's bottom,
            // scaled into world units.
            Vector3 want = new Vector3(x, slotBottom - HintGap * row.lossyScale.y - half, icons[i].position.z);
            Vector3 now = new Vector3((c[0].x + c[2].x) / 2f, (c[0].y + c[2].y) / 2f, want.z);
            // Icons less than 0.5 world units off are left where they are, so they are not nudged
            // every frame.
            if ((want - now).sqrMagnitude > 0.25f) icons[i].position += want - now;
        }
    }

    // The slots' key hints sit centred below their slot in a narrow view.
    private static void SlotHints(RectTransform row, bool narrow)
    {
        foreach (var icon in row.GetComponentsInChildren<InputIcon>(true))
        {
            var rt = icon.transform as RectTransform;
            var text = icon.GetComponent<TMP_Text>();
            if (!rt || !text || !(rt.parent is RectTransform)) continue;

            if (!hintHome.TryGetValue(rt, out var home))
                hintHome[rt] = home = (rt.anchorMin, rt.anchorMax, rt.pivot, rt.anchoredPosition, text.alignment);
            if (!narrow)
            {
                SetRect(rt, home.amin, home.amax, home.pivot, home.pos, rt.localScale, rt.localRotation);
                if (text.alignment != home.align) text.alignment = home.align;
            }
            else
            {
                Vector2 bottom = new Vector2(0.5f, 0f);
                // The top-centre pivot with a bottom-centre anchor hangs the hint just below its
                // slot.
                SetRect(rt, bottom, bottom, new Vector2(0.5f, 1f), new Vector2(0f, -HintGap), rt.localScale, rt.localRotation);
                if (text.alignment != TextAlignmentOptions.Top) text.alignment = TextAlignmentOptions.Top;
            }
        }
    }

    // The extent of the visible graphics under `within`, along x or y in rt's local space;
    // low > high when there are none.
    private static (float, float) LocalRange(RectTransform rt, Transform within, bool alongX)
    {
        float low = float.MaxValue, high = float.MinValue;
        foreach (var graphic in within.GetComponentsInChildren<Graphic>(false))
        {
            // Invisible, nearly transparent and degenerate graphics do not count toward the range.
            if (!graphic.enabled || graphic.color.a < 0.01f) continue;
            if (graphic.rectTransform.rect.width < 0.5f || graphic.rectTransform.rect.height < 0.5f) continue;
            graphic.rectTransform.GetWorldCorners(corners);
            foreach (var corner in corners)
            {
                Vector3 local = rt.InverseTransformPoint(corner);
                float v = alongX ? local.x : local.y;
                low = Mathf.Min(low, v);
                high = Mathf.Max(high, v);
            }
        }
        return (low, high);
    }

    // Sets only what differs, so an unchanged layout is not dirtied every frame.
    private static void SetRect(RectTransform rt, Vector2 amin, Vector2 amax, Vector2 pivot, Vector2 pos, Vector3 scale, Quaternion rot)
    {
        if (rt.anchorMin != amin) rt.anchorMin = amin;
        if (rt.anchorMax != amax) rt.anchorMax = amax;
        if (rt.pivot != pivot) rt.pivot = pivot;
        if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
        if (rt.localScale != scale) rt.localScale = scale;
        if (rt.localRotation != rot) rt.localRotation = rot;
    }

    private static void Place(RectTransform rt, bool narrow, Func<(Vector2, Vector3), (Vector2, Vector3)> there)
    {
        if (!rt) return;
        if (!hudHome.TryGetValue(rt, out var home)) hudHome[rt] = home = (rt.anchoredPosition, rt.localScale);
        var want = narrow ? there(home) : home;
        if (rt.anchoredPosition != want.Item1) rt.anchoredPosition = want.Item1;
        if (rt.localScale != want.Item2) rt.localScale = want.Item2;
    }

    // ----------------------------------------------------------------- leaving

    // Ends the session: the views go, player one's input and HUD are put back and the
    // simulated players leave the room.
    private static void Stop()
    {
        Ctx.End();
        DropPersistentClones();
        // Only seat one's boxes are refitted to the whole screen.
        foreach (var f in hudFrames)
            if (f.seat == 1 && f.box && f.cv) FitHud(f.box, f.cv, new Rect(0f, 0f, 1f, 1f));
        hudFrames.Clear();
        Active = false;
        Owners.Roots.Clear();
        Owners.Clear();

        // With devices set to null, the game's asset listens to every device again.
        if (InputSystem.actions) InputSystem.actions.devices = null;
        if (playerInput) playerInput.neverAutoSwitchControlSchemes = false;
        if (cams[1]) cams[1].rect = new Rect(0f, 0f, 1f, 1f);

        Room room = PhotonNetwork.CurrentRoom;
        var remove = AccessTools.Method(typeof(Room), "RemovePlayer", new[] { typeof(Photon.Realtime.Player) });
        // Every seat up to MaxPlayers is cleared, not just up to Count.
        for (int seat = 2; seat <= MaxPlayers; seat++)
        {
            if (actions[seat])
            {
                actions[seat].Disable();
                UnityEngine.Object.Destroy(actions[seat]);
            }
            if (room != null && players[seat] != null) remove.Invoke(room, new object[] { players[seat] });
            actions[seat] = null;
            players[seat] = null;
            chars[seat] = null;
            // After this, and with Count at 0, SeatOf matches nothing and ViewsReady is false.
            Actor[seat] = -1;
        }
        Array.Clear(cams, 0, cams.Length);

        foreach (var pair in hudHome)
            if (pair.Key)
            {
                pair.Key.anchoredPosition = pair.Value.pos;
                pair.Key.localScale = pair.Value.scale;
            }
        hudHome.Clear();

        foreach (var pair in barHome)
            if (pair.Key) SetRect(pair.Key, pair.Value.amin, pair.Value.amax, pair.Value.pivot, pair.Value.pos, pair.Value.scale, pair.Value.rot);
        barHome.Clear();

        foreach (var pair in hintHome)
        {
            if (!pair.Key) continue;
            SetRect(pair.Key, pair.Value.amin, pair.Value.amax, pair.Value.pivot, pair.Value.pos, pair.Key.localScale, pair.Key.localRotation);
            var text = pair.Key.GetComponent<TMP_Text>();
            if (text) text.alignment = pair.Value.align;
        }
        hintHome.Clear();

        foreach (var pair in promptLayouts)
            if (pair.Key) pair.Key.enabled = pair.Value;
        promptLayouts.Clear();

        PerView.Reset();
        Outfits.Reset();
        spawner = null;
        repairing = 0;
        // With Count at 0, the per-seat loops and lookups do nothing until the next Begin.
        Count = 0;
        Debug.Log("[SplitScreen] stopped");
    }
}
