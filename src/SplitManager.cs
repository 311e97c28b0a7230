/*
 * Runs a second local player in an offline Photon room, splitting the screen between two
 * characters. Tick drives it every frame: once the first player exists and a gamepad is present,
 * it waits a moment, then adds a second Photon player to the room and spawns its character and
 * player objects. After that, Tick gives that player its own copy of the input actions and a
 * cloned camera. Render-pipeline callbacks place that camera and adjust each view, and LateTick
 * splits the viewport rects. Teardown and OnP2Lost undo this when the setting, the room or the
 * character goes away, and repeated errors route through Fail, which shuts the feature off.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace PeakSplitScreen
{
    internal static class SplitManager
    {
        /// <summary>
        /// Photon player stored in the room for player 2. Its actor number is used for view-ID
        /// allocation and IsP2Actor. It is set once in SpawnP2 and kept across character respawns,
        /// and only Teardown clears it.
        /// </summary>
        public static Photon.Realtime.Player P2Photon;
        public static Character P2Character;
        public static global::Player P2Player;
        public static Camera P2Cam;
        public static MainCamera P2MainCamera;
        public static InputActionAsset P2Actions;
        /// <summary>
        /// Rewritten every render by OnBeforeRender: player 1 while a downed player 2 is watching
        /// them, otherwise null.
        /// </summary>
        public static Character P2Spec;
        /// <summary>
        /// True only while SpawnP2 runs its spawn; the finally block resets it even if spawning
        /// throws.
        /// </summary>
        public static bool Spawning;

        /// <summary>
        /// Unity's overloaded null check also makes this false once the spawned character is
        /// destroyed, not only before it exists.
        /// </summary>
        public static bool Active => P2Character != null;
        /// <summary>
        /// Returns null once the device has been removed from the system, so callers never hold a
        /// disconnected pad.
        /// </summary>
        public static Gamepad Pad => _pad != null && _pad.added ? _pad : null;

        /// <summary>
        /// Room player 2 was added to; a different CurrentRoom in Tick triggers a teardown.
        /// </summary>
        static Room _room;
        /// <summary>
        /// Time at which the delayed spawn may run; -1 means no countdown is pending.
        /// </summary>
        static float _spawnAt = -1f;
        static Transform _p2CharRoot;
        static Transform _p2PlayerRoot;
        static Gamepad _pad;
        /// <summary>
        /// Errors reported through Fail; nothing in this class resets the count.
        /// </summary>
        static int _failures;
        /// <summary>
        /// Once true, Tick's want check stays false, so split screen cannot restart.
        /// </summary>
        static bool _disabled;
        /// <summary>
        /// Makes sure the render callbacks are registered only once.
        /// </summary>
        static bool _hooked;
        /// <summary>
        /// Set after EnsureInput has applied its restrictions to player 1, and tells RestoreInput
        /// there is something to undo.
        /// </summary>
        static bool _p1InputRestricted;
        /// <summary>
        /// Records that the global action asset's device list was narrowed, so RestoreInput clears
        /// it only in that case.
        /// </summary>
        static bool _setGlobalDevices;

        /// <summary>
        /// Logs every error. The fifth one disables the feature and tears it down, and that
        /// teardown is itself wrapped so a second error can't escape from Fail.
        /// </summary>
        public static void Fail(string where, Exception e)
        {
            Plugin.Log.LogError(string.Format("[{0}] {1}", where, e));
            if (++_failures >= 5 && !_disabled)
            {
                _disabled = true;
                Plugin.Log.LogError("Too many errors, split screen disabled until the game restarts.");
                try { Teardown(true); } catch (Exception e2) { Plugin.Log.LogError(e2); }
            }
        }

        public static bool IsP2Actor(int actorNumber)
        {
            return P2Photon != null && actorNumber == P2Photon.ActorNumber;
        }

        /// <summary>
        /// Matches on the root transform, so any child of the spawned character, the player object
        /// or an extra root registered by SplitExtras counts.
        /// </summary>
        public static bool IsP2(Component c)
        {
            // Nothing has been spawned yet, or all was torn down, so no component can belong to player 2.
            if (_p2CharRoot is null && _p2PlayerRoot is null)
            {
                return false;
            }
            Transform r = c.transform.root;
            return r == _p2CharRoot || r == _p2PlayerRoot || SplitExtras.IsExtraRoot(r);
        }

        /// <summary>
        /// Builds a one-line diagnostic string. The player 2 fields are appended only while a
        /// player 2 character exists.
        /// </summary>
        public static string Status()
        {
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            Character p1 = Character.localCharacter;
            string s = string.Format(
                "scene={0} offline={1} room={2} pads={3} p1={4}",
                scene,
                PhotonNetwork.OfflineMode,
                PhotonNetwork.CurrentRoom != null,
                Gamepad.all.Count,
                p1 != null ? p1.Center.ToString() : "none");
            if (P2Character != null)
            {
                MainCamera mc = MainCamera.instance;
                // IsLocal is read here outside any split context, so it shows how the game sees
                // player 2 by default.
                s += string.Format(" p2={0} p2look={1} p2LocalOutsideCtx={2}", P2Character.Center, P2Character.data.lookDirection, P2Character.IsLocal)
                    + " mainRect=" + (mc != null && mc.cam != null ? mc.cam.rect.ToString() : "none")
                    + " p2Cam=" + (P2Cam != null ? P2Cam.rect.ToString() + "@" + P2Cam.transform.position.ToString() : "none")
                    + string.Format(" characters={0}", PlayerHandler.GetAllPlayerCharacters().Count);
            }
            return s;
        }

        /// <summary>
        /// Per-frame driver. The order matters: hook rendering, decide whether split screen is
        /// wanted, handle a room change, wait for player 1, spawn after a delay, then keep input,
        /// camera and extras up to date.
        /// </summary>
        public static void Tick()
        {
            if (!_hooked)
            {
                _hooked = true;
                RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
                RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
                Application.onBeforeRender += OnBeforeRender;
            }

            Room room = PhotonNetwork.CurrentRoom;
            // All five conditions must hold. For example, an online room has OfflineMode false, so
            // want is false and any existing player 2 is torn down.
            bool want = Plugin.Enabled.Value
                     && Plugin.TwoPlayers.Value
                     && !_disabled
                     && PhotonNetwork.OfflineMode
                     && room != null;

            if (!want)
            {
                // Tears down when a player 2 body was ever live or a Photon player was stored, so
                // a half-finished setup is cleaned up as well.
                if (_wasActive || P2Photon != null)
                {
                    Teardown(true);
                }
                return;
            }

            if (room != _room)
            {
                // The stored Photon player belongs to the old room, so the whole setup is dropped
                // before the new room is remembered.
                if (P2Photon != null)
                {
                    Teardown(true);
                }
                _room = room;
            }

            Character p1 = Character.localCharacter;
            if (p1 == null)
            {
                // Clearing the countdown means a player 1 who reappears starts a fresh 1.5 second
                // wait.
                _spawnAt = -1f;
                return;
            }

            if (P2Character == null)
            {
                // The body vanished, for example when the game destroyed it. OnP2Lost clears
                // camera and body state but keeps the Photon player, so the respawn reuses the
                // same actor.
                if (_wasActive)
                {
                    OnP2Lost();
                }

                // Without a gamepad player 2 would have no input, unless the debug setting allows
                // spawning anyway.
                if (Gamepad.all.Count == 0 && !Plugin.DebugNoGamepad.Value)
                {
                    _spawnAt = -1f;
                    return;
                }

                // give the scene a moment to settle after loading so the spawn finds solid ground
                if (_spawnAt < 0f)
                {
                    // Example: at unscaled time 10.0 the spawn is due at 11.5 and runs on the
                    // first Tick at or after that. Unscaled time keeps a paused or slowed game
                    // from stalling the wait.
                    _spawnAt = Time.unscaledTime + 1.5f;
                    return;
                }
                if (Time.unscaledTime < _spawnAt)
                {
                    return;
                }
                _spawnAt = -1f;

                // SpawnP2 can throw, and that exception leaves Tick. If no Character component
                // came back, the rest of the frame is skipped and the countdown starts again next
                // Tick.
                SpawnP2(p1);
                if (P2Character == null)
                {
                    return;
                }
            }

            // Reached every frame while player 2 exists, so each Ensure step below must cheaply do
            // nothing once it is set up.
            _wasActive = true;
            EnsureInput();
            EnsureCamera();
            SplitExtras.Tick();
            BodyVisibility.KeepShadowCasters(p1, P2Character);
        }

        // Runs after the game's own camera controllers have taken their turn this frame, so the
        // rects stick (their update order against ours isn't fixed).
        public static void LateTick()
        {
            // Nothing to split without a player 2 body.
            if (!Active)
            {
                return;
            }
            MainCamera mc = MainCamera.instance;
            if (mc == null || mc.cam == null || P2Cam == null)
            {
                return;
            }
            bool side = Plugin.SideBySide.Value;
            // Side by side gives player 1 the left half and player 2 the right half. Stacked gives
            // player 1 the top half (y from 0.5) and player 2 the bottom half.
            mc.cam.rect = side ? new Rect(0f, 0f, 0.5f, 1f) : new Rect(0f, 0.5f, 1f, 0.5f);
            P2Cam.rect = side ? new Rect(0.5f, 0f, 0.5f, 1f) : new Rect(0f, 0f, 1f, 0.5f);
            // Copied every frame so zoom or field-of-view changes on player 1's camera also reach
            // player 2.
            P2Cam.fieldOfView = mc.cam.fieldOfView;
        }

        /// <summary>
        /// Creates the Photon player only once, then spawns the character, and the player object if
        /// there is none yet. Any local-player references the game reassigns while spawning are put
        /// back afterwards.
        /// </summary>
        static void SpawnP2(Character p1)
        {
            Room room = PhotonNetwork.CurrentRoom;

            if (P2Photon == null)
            {
                // Takes the actor number right after the local one, for example local actor 1
                // gives player 2 actor 2.
                int actor = PhotonNetwork.LocalPlayer.ActorNumber + 1;
                Photon.Realtime.Player p2 = new Photon.Realtime.Player("Player 2", actor, false);
                Hashtable props = p2.CustomProperties ?? new Hashtable();
                object family = null;
                Hashtable localProps = PhotonNetwork.LocalPlayer.CustomProperties;
                if (localProps != null && localProps.ContainsKey("PlatformFamily"))
                {
                    family = localProps["PlatformFamily"];
                }
                // Player 1's PlatformFamily property is copied if it has one, otherwise "Windows"
                // is stored.
                props["PlatformFamily"] = family ?? "Windows";
                props["UserID"] = "1000000000000002";
                props["ProductUserID"] = "splitscreen-p2";
                p2.CustomProperties = props;
                room.StorePlayer(p2);
                P2Photon = p2;
                Plugin.Log.LogInfo(string.Format("Added fake Photon player (actor {0}). Room now has {1} players.", actor, room.PlayerCount));
            }

            // Saved before any spawn work so the finally block can restore them whether spawning
            // succeeds or throws.
            Character savedChar = Character.localCharacter;
            global::Player savedPlayer = global::Player.localPlayer;

            Spawning = true;
            try
            {
                // The camera's right vector flattened onto the ground plane, so PickSpawn searches
                // horizontally even when the camera looks up or down.
                Vector3 right = Vector3.ProjectOnPlane((MainCamera.instance != null ? MainCamera.instance.transform : p1.transform).right, Vector3.up).normalized;
                Vector3 pos = PickSpawn(p1, right);

                GameObject charGo = NetSpawn("Character", pos, Quaternion.identity);
                P2Character = charGo.GetComponent<Character>();
                _p2CharRoot = charGo.transform.root;

                if (P2Character.data != null)
                {
                    // Reads back the strings stored in the custom properties above, so the body
                    // carries the same IDs as the Photon player.
                    P2Character.data.userID = (string)P2Photon.CustomProperties["UserID"];
                    P2Character.data.productUserID = (string)P2Photon.CustomProperties["ProductUserID"];
                    if (p1.data != null)
                    {
                        P2Character.data.platformFamily = p1.data.platformFamily;
                    }
                }
                // Patches run after the character's IDs are filled in.
                Patches.PatchContextFor(charGo);

                // The player object is spawned only while none exists, so a character respawn
                // leaves an existing one in place.
                if (P2Player == null)
                {
                    GameObject playerGo = NetSpawn("Player", Vector3.zero, Quaternion.identity);
                    P2Player = playerGo.GetComponent<global::Player>();
                    _p2PlayerRoot = playerGo.transform.root;
                    Patches.PatchContextFor(playerGo);
                }

                Plugin.Log.LogInfo(string.Format("Spawned player 2 at {0} (character view {1}, IsMine={2}).", pos, P2Character.photonView.ViewID, P2Character.photonView.IsMine));
            }
            finally
            {
                Spawning = false;
                // spawning must not change who the game thinks we are
                Character.localCharacter = savedChar;
                global::Player.localPlayer = savedPlayer;
            }
        }

        /// <summary>
        /// Tries up to 16 spots (8 directions at 2 distances) and returns the first that passes
        /// every test, otherwise a spot above player 1.
        /// </summary>
        static Vector3 PickSpawn(Character p1, Vector3 right)
        {
            Vector3 c = p1.Center;
            int mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            // With right = (1,0,0), forward = (0,0,1), the camera's forward. The order tries right,
            // left, behind, ahead, then the four diagonals, all at 1.5 before any at 1.1.
            Vector3 forward = Vector3.Cross(right, Vector3.up);
            Vector3[] dirs = new Vector3[] { right, -right, -forward, forward, (right - forward).normalized, (-right - forward).normalized, (right + forward).normalized, (forward - right).normalized };
            // Both distances are tried in turn for every direction, so nearer spots are a fallback
            // for tight spaces.
            float[] dists = new float[] { 1.5f, 1.1f };

            for (int d = 0; d < dists.Length; d++)
            {
                for (int i = 0; i < dirs.Length; i++)
                {
                    Vector3 candidate = c + dirs[i] * dists[d];
                    // nothing solid between the two so the second one doesn't spawn inside the first
                    if (Physics.SphereCast(c + Vector3.up * 0.5f, 0.3f, dirs[i], out RaycastHit wall, dists[d] + 0.3f, mask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // Looks for ground from 1.5 above the candidate down to 2.5 below it, which
                    // rejects ledges and drops.
                    if (!Physics.Raycast(candidate + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f, mask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // Slopes steeper than 40 degrees are skipped.
                    if (Vector3.Angle(hit.normal, Vector3.up) > 40f)
                    {
                        continue;
                    }
                    Vector3 pos = hit.point;
                    // A capsule of radius 0.4 from 0.55 to 1.7 above the ground must be free of
                    // terrain. Example: center (0,1,0), right (1,0,0), flat ground at y 0 gives a
                    // first candidate of (1.5,1,0) and a result of (1.5,1.3,0).
                    if (Physics.CheckCapsule(pos + Vector3.up * 0.55f, pos + Vector3.up * 1.7f, 0.4f, mask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    return pos + Vector3.up * 1.3f;
                }
            }

            Plugin.Log.LogWarning("No free spot next to player 1, spawning player 2 above them.");
            // last resort: above player 1, the game drops the body down onto whatever is there
            return c + Vector3.up * 1.2f;
        }

        // Instantiates a networked object locally: every view of a multi-view prefab shares an
        // instantiation id, and the instantiate callbacks run once the object is active.
        static GameObject NetSpawn(string prefab, Vector3 pos, Quaternion rot)
        {
            // Instantiates through the pool rather than PhotonNetwork.Instantiate, so no
            // instantiate event is sent and the view setup below is done by hand.
            GameObject go = PhotonNetwork.PrefabPool.Instantiate(prefab, pos, rot);
            if (go == null)
            {
                throw new Exception("Prefab not found: " + prefab);
            }
            PhotonView[] views = go.GetPhotonViewsInChildren();
            if (views.Length == 0)
            {
                throw new Exception("Prefab has no PhotonView: " + prefab);
            }
            // the view IDs are allocated for player 2's actor number
            int instId = 0;
            for (int i = 0; i < views.Length; i++)
            {
                // Each view gets a fresh ID from player 2's actor range. Example: a prefab with
                // three views gets three IDs, and the first also becomes the shared instantiation
                // ID.
                int id = PhotonNetwork.AllocateViewID(P2Photon.ActorNumber);
                if (i == 0)
                {
                    instId = id;
                }
                PhotonView v = views[i];
                // The ID is cleared, the runtime-instantiation fields are set, and only then is
                // the new ID assigned. The final assignment therefore happens on a view that
                // already carries its instantiation data.
                v.ViewID = 0;
                v.sceneViewId = 0;
                v.isRuntimeInstantiated = true;
                v.InstantiationId = instId;
                v.ViewID = id;
            }
            // Activated only after all views have IDs, so components waking up already see their
            // final view IDs.
            go.SetActive(true);
            IPunInstantiateMagicCallback[] cbs = go.GetComponents<IPunInstantiateMagicCallback>();
            if (cbs.Length > 0)
            {
                // The callbacks see player 2 as the sender and the first view as the instantiating
                // view, just as a networked spawn by that actor would present them.
                PhotonMessageInfo info = new PhotonMessageInfo(P2Photon, PhotonNetwork.ServerTimestamp, views[0]);
                foreach (IPunInstantiateMagicCallback cb in cbs)
                {
                    cb.OnPhotonInstantiate(info);
                }
            }
            return go;
        }

        /// <summary>
        /// Null when player 1's pad is disconnected or is the same device player 2 uses, so the two
        /// players never share a pad through this property.
        /// </summary>
        public static Gamepad P1Pad
        {
            get
            {
                return _p1Pad != null && _p1Pad.added && _p1Pad != _pad ? _p1Pad : null;
            }
        }

        /// <summary>
        /// Keeps input split between the players. Player 2 gets a private action copy bound to one
        /// gamepad. Player 1's PlayerInput, and if needed the global action asset, are limited to
        /// player 1's pad or keyboard and mouse.
        /// </summary>
        static void EnsureInput()
        {
            if (P2Actions == null)
            {
                // a private copy of the whole action set, so P1's bindings are left alone
                InputActionAsset src = InputSystem.actions;
                // Created once per session, and recreated only after RestoreInput destroys it.
                P2Actions = UnityEngine.Object.Instantiate<InputActionAsset>(src);
                P2Actions.name = "SplitScreen P2 Actions";
                try
                {
                    P2Actions.LoadBindingOverridesFromJson(src.SaveBindingOverridesAsJson());
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not copy rebinds to player 2: " + e.Message);
                }
                // A new action asset invalidates cached input lookups, and the pad has to be
                // chosen again for it.
                SplitContext.ResetInputCache();
                _pad = null;
                _devicesAssigned = false;
            }

            bool lost = _pad != null && !_pad.added;
            bool found = _pad == null && Gamepad.all.Count > 0;
            // Reassigns when the pad was unplugged, when a pad appeared while none was held, or
            // when the new action copy has no devices yet.
            if (lost || found || !_devicesAssigned)
            {
                _devicesAssigned = true;
                // A debug virtual pad takes priority over real devices.
                _pad = DebugTools.VirtualPad;
                if (_pad == null)
                {
                    foreach (Gamepad g in Gamepad.all)
                    {
                        if (g != _p1Pad)
                        {
                            _pad = g;
                            break;
                        }
                    }
                    // With a single pad that player 1 had claimed, player 2 takes it anyway. P1Pad
                    // then returns null because it equals _pad.
                    if (_pad == null && Gamepad.all.Count > 0)
                    {
                        _pad = Gamepad.all[0];
                    }
                }
                P2Actions.Disable();
                // Limiting the copy to one device keeps player 1's keyboard and other pads from
                // driving player 2. Actions are disabled while the device list changes and enabled
                // again afterwards.
                P2Actions.devices = _pad != null ? new UnityEngine.InputSystem.InputDevice[] { _pad } : new UnityEngine.InputSystem.InputDevice[0];
                P2Actions.Enable();
                Plugin.Log.LogInfo("Player 2 gamepad: " + (_pad != null ? _pad.displayName : "none"));
            }

            // A change in which device player 1 uses skips the one-second throttle below.
            bool switched = UpdateP1Pad();

            // re-checking the scheme makes the InputManager rebuild user state, so not every frame
            if (!switched && Time.unscaledTime < _nextInputCheck)
            {
                return;
            }
            // Otherwise the scheme check runs at most once per second of unscaled time.
            _nextInputCheck = Time.unscaledTime + 1.0f;

            // player 1 gets the gamepad it's playing with, or keyboard and mouse
            Gamepad pad1 = _p1OnPad ? P1Pad : null;
            List<UnityEngine.InputSystem.InputDevice> p1Devices = new List<UnityEngine.InputSystem.InputDevice>();
            if (pad1 != null)
            {
                p1Devices.Add(pad1);
            }
            else
            {
                if (Keyboard.current != null)
                {
                    p1Devices.Add(Keyboard.current);
                }
                if (Mouse.current != null)
                {
                    p1Devices.Add(Mouse.current);
                }
            }
            // Without any device for player 1, nothing is restricted this round.
            if (p1Devices.Count == 0)
            {
                return;
            }
            PlayerInput pi = null;
            try
            {
                // Errors from the game's input singleton are swallowed, and pi then stays null.
                pi = Zorro.Core.RetrievableResourceSingleton<Zorro.ControllerSupport.InputHandler>.Instance.PlayerInput;
            }
            catch
            {
            }
            bool first = !_p1InputRestricted;
            if (pi != null && pi.actions != null)
            {
                string scheme = null;
                // Picks the last scheme whose name contains "Gamepad" (or "Keyboard" when player 1
                // has no pad). The match ignores case.
                foreach (InputControlScheme cs in pi.actions.controlSchemes)
                {
                    if (pad1 != null ? cs.name.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0
                                     : cs.name.IndexOf("Keyboard", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        scheme = cs.name;
                    }
                }
                // the game switches schemes once a second to whatever device got input last, which
                // would drag player 1 between pad and keyboard
                pi.neverAutoSwitchControlSchemes = true;
                // Switches on the first pass, on a device change, or when something else moved
                // PlayerInput off the chosen scheme.
                if (scheme != null && (first || switched || pi.currentControlScheme != scheme))
                {
                    pi.SwitchCurrentControlScheme(scheme, p1Devices.ToArray());
                }
                if (first || switched)
                {
                    Plugin.Log.LogInfo(string.Format("Player 1 uses scheme '{0}' ({1}). PlayerInput shares the global actions: {2}", scheme, pad1 != null ? pad1.displayName : "keyboard and mouse", pi.actions == InputSystem.actions));
                }
            }

            // to keep every other Actions.* user on player 1 too
            if (pi == null || pi.actions != InputSystem.actions)
            {
                // Overwrites the device list on the shared asset, so RestoreInput has to clear it
                // later.
                InputSystem.actions.devices = p1Devices.ToArray();
                _setGlobalDevices = true;
            }
            _p1InputRestricted = true;
        }

        /// <summary>
        /// Pad claimed by player 1, kept until it disconnects.
        /// </summary>
        static Gamepad _p1Pad;
        /// <summary>
        /// True once a player 2 body has been live, so Tick can tell a lost body from one never
        /// spawned.
        /// </summary>
        static bool _wasActive;
        /// <summary>
        /// Unscaled time before which EnsureInput skips the scheme check.
        /// </summary>
        static float _nextInputCheck;
        /// <summary>
        /// False until player 2's action copy has had its devices set.
        /// </summary>
        static bool _devicesAssigned;
        /// <summary>
        /// Whether player 1 is currently on their pad rather than keyboard and mouse.
        /// </summary>
        static bool _p1OnPad;

        // A second gamepad that gets used controls player 1.
        static bool UpdateP1Pad()
        {
            // Forget a pad that disconnected or that player 2 now uses.
            if (_p1Pad != null && P1Pad == null)
            {
                Plugin.Log.LogInfo("Player 1's gamepad is gone; player 1 is back on keyboard and mouse.");
                _p1Pad = null;
            }
            // Claims a pad only while the two-gamepads setting is on and player 2's pad is idle.
            // That way a press meant for player 2 can't hand player 2's device to player 1.
            if (_p1Pad == null && Plugin.TwoGamepads.Value && (_pad == null || !Actuated(_pad)))
            {
                foreach (Gamepad g in Gamepad.all)
                {
                    if (g != _pad && Actuated(g))
                    {
                        _p1Pad = g;
                        Plugin.Log.LogInfo("Player 1 gamepad: " + g.displayName);
                        break;
                    }
                }
            }
            // Keeps the previous state when neither the pad nor keyboard and mouse was used this
            // frame. It returns true only when the state flips.
            bool onPad = _p1OnPad;
            Gamepad pad1 = P1Pad;
            if (pad1 == null || !Plugin.TwoGamepads.Value)
            {
                onPad = false;
            }
            else if (Actuated(pad1))
            {
                onPad = true;
            }
            else if (KeyboardMouseUsed())
            {
                onPad = false;
            }
            if (onPad == _p1OnPad)
            {
                return false;
            }
            _p1OnPad = onPad;
            return true;
        }

        /// <summary>
        /// Treats a stick as used past a squared magnitude of 0.25, a deflection of 0.5. Example: a
        /// stick at (0.4,0.3) has exactly 0.25 and does not count.
        /// </summary>
        static bool Actuated(Gamepad g)
        {
            if (g == null || !g.added)
            {
                return false;
            }
            if (g.leftStick.ReadValue().sqrMagnitude > 0.25f || g.rightStick.ReadValue().sqrMagnitude > 0.25f)
            {
                return true;
            }
            // a real button press, not a touchpad contact on a DualShock 4 (a resting finger there
            // can be reported as a pressed button)
            foreach (UnityEngine.InputSystem.InputControl c in g.allControls)
            {
                UnityEngine.InputSystem.Controls.ButtonControl b = c as UnityEngine.InputSystem.Controls.ButtonControl;
                // Synthetic buttons are skipped, so only physical presses count.
                if (b != null && !b.synthetic && b.isPressed)
                {
                    return true;
                }
            }
            return false;
        }

        static bool KeyboardMouseUsed()
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.anyKey.isPressed)
            {
                return true;
            }
            Mouse m = Mouse.current;
            if (m != null)
            {
                // Mouse movement counts only above a squared delta of 25, more than 5 units in one
                // frame, so small jitter doesn't pull player 1 off the pad.
                return m.leftButton.isPressed || m.rightButton.isPressed
                    || m.delta.ReadValue().sqrMagnitude > 25f;
            }
            return false;
        }

        /// <summary>
        /// Undoes EnsureInput. It lets PlayerInput auto-switch again, clears the global device
        /// restriction only if this class set it, and destroys player 2's action copy.
        /// </summary>
        static void RestoreInput()
        {
            if (_p1InputRestricted)
            {
                try
                {
                    PlayerInput pi = Zorro.Core.RetrievableResourceSingleton<Zorro.ControllerSupport.InputHandler>.Instance.PlayerInput;
                    if (pi != null)
                    {
                        pi.neverAutoSwitchControlSchemes = false;
                    }
                }
                catch
                {
                }
                if (_setGlobalDevices && InputSystem.actions != null)
                {
                    // A null device list lets the actions use every device again.
                    InputSystem.actions.devices = null;
                }
                _setGlobalDevices = false;
                _p1InputRestricted = false;
            }
            if (P2Actions != null)
            {
                P2Actions.Disable();
                UnityEngine.Object.Destroy(P2Actions);
                P2Actions = null;
            }
            SplitContext.ResetInputCache();
            _pad = null;
            _p1Pad = null;
            _p1OnPad = false;
        }

        /// <summary>
        /// Builds player 2's camera once, as a copy of the main camera. It does nothing while a
        /// player 2 camera already exists or there is no main camera.
        /// </summary>
        static void EnsureCamera()
        {
            MainCamera mc = MainCamera.instance;
            if (mc == null || mc.cam == null || P2Cam != null)
            {
                return;
            }

            GameObject go = new GameObject("SplitScreen P2 Camera");
            go.transform.SetPositionAndRotation(mc.transform.position, mc.transform.rotation);
            Camera cam = go.AddComponent<Camera>();
            cam.CopyFrom(mc.cam);
            // A slightly higher depth makes this camera render after the main one.
            cam.depth = mc.cam.depth + 0.01f;

            UniversalAdditionalCameraData srcData = mc.cam.GetUniversalAdditionalCameraData();
            UniversalAdditionalCameraData dstData = cam.GetUniversalAdditionalCameraData();
            int overlays = 0;
            if (srcData != null && dstData != null)
            {
                dstData.renderPostProcessing = srcData.renderPostProcessing;
                dstData.antialiasing = srcData.antialiasing;
                dstData.antialiasingQuality = srcData.antialiasingQuality;
                dstData.volumeLayerMask = srcData.volumeLayerMask;
                dstData.renderShadows = srcData.renderShadows;
                dstData.requiresColorOption = srcData.requiresColorOption;
                dstData.requiresDepthOption = srcData.requiresDepthOption;
                dstData.dithering = srcData.dithering;
                dstData.stopNaN = srcData.stopNaN;
                // Uses the same renderer index as the main camera.
                dstData.SetRenderer(srcData.m_RendererIndex);

                // the game renders several overlay cameras stacked on top of the main one;
                // player 2's camera gets the same stack
                if (srcData.renderType == CameraRenderType.Base && srcData.cameraStack != null)
                {
                    foreach (Camera overlay in srcData.cameraStack)
                    {
                        if (overlay != null)
                        {
                            // The overlay cameras are added by reference, so both base cameras
                            // share the same overlay camera objects.
                            dstData.cameraStack.Add(overlay);
                            overlays++;
                        }
                    }
                }
            }

            MainCamera previous = MainCamera.instance;
            P2MainCamera = go.AddComponent<MainCamera>();
            // the component registers itself as MainCamera.instance whatever camera we put it on
            MainCamera.instance = previous;

            P2Cam = cam;
            Plugin.Log.LogInfo(string.Format("Created player 2 camera (overlay cameras in stack: {0}, target texture: {1}).", overlays, cam.targetTexture != null ? cam.targetTexture.name : "none"));
        }

        // Places player 2's camera right before rendering, following player 2's look direction.
        static void OnBeforeRender()
        {
            try
            {
                // Nothing to place until both the camera and the character exist.
                if (P2Cam == null || P2Character == null)
                {
                    return;
                }
                Character p2 = P2Character;
                Vector3 look = p2.data != null ? p2.data.lookDirection : Vector3.zero;
                // A near-zero look direction would make LookRotation fail, so the body's forward
                // is used instead.
                if (look.sqrMagnitude < 0.0001f)
                {
                    look = p2.transform.forward;
                }
                bool p2Down = p2.data != null && (p2.data.fullyPassedOut || p2.data.dead);
                Quaternion rot = Quaternion.LookRotation(look);
                // a downed player 2 watches from behind player 1, or from where they fell once
                // player 1 is down too
                Character p1 = SplitContext.Active ? null : Character.localCharacter;
                bool spec = p2Down && p1 != null && p1 != p2 && p1.data != null && !p1.data.dead && !p1.data.fullyPassedOut;
                P2Spec = spec ? p1 : null;
                Vector3 pos;
                if (spec)
                {
                    // The offset is taken in the look frame: 0.5 up and 2.5 behind player 1's
                    // spectate position. When both are down, the camera instead sits 3 behind
                    // player 2's center and 0.75 up, for example (0,1.75,-3) for center (0,1,0)
                    // looking along (0,0,1).
                    pos = p1.GetSpectatePosition() + rot * new Vector3(0f, 0.5f, -2.5f);
                }
                else if (p2Down)
                {
                    // player 1 is down as well: watch from where player 2 fell
                    pos = p2.Center - look.normalized * 3.0f + Vector3.up * 0.75f;
                }
                else
                {
                    pos = p2.GetCameraPos(-0.5f);
                }
                P2Cam.transform.SetPositionAndRotation(pos, rot);
            }
            catch (Exception e)
            {
                // Errors here and in the rendering callbacks count toward the limit that disables
                // split screen.
                Fail("OnBeforeRender", e);
            }
        }

        /// <summary>
        /// Before each camera draws, picks which character owns that view and passes both bodies
        /// with that owner to BodyVisibility. Cameras other than the two base cameras return early.
        /// </summary>
        static void OnBeginCameraRendering(ScriptableRenderContext ctx, Camera cam)
        {
            if (!Active)
            {
                return;
            }
            try
            {
                Character p1 = Character.localCharacter;
                MainCamera mc = MainCamera.instance;
                Character own;
                if (cam == P2Cam)
                {
                    own = P2Character;
                }
                else if (mc != null && cam == mc.cam)
                {
                    own = p1;
                }
                else
                {
                    return;
                }
                BodyVisibility.Apply(p1, own);
                BodyVisibility.Apply(P2Character, own);
                // Each BeginCamera here has a matching EndCamera call in OnEndCameraRendering.
                P2Fog.BeginCamera(cam);
            }
            catch (Exception e)
            {
                Fail("BeginCameraRendering", e);
            }
        }

        /// <summary>
        /// Not gated by Active, so EndCamera runs for every camera that finishes rendering.
        /// </summary>
        static void OnEndCameraRendering(ScriptableRenderContext ctx, Camera cam)
        {
            try
            {
                P2Fog.EndCamera(cam);
            }
            catch (Exception e)
            {
                Fail("EndCameraRendering", e);
            }
        }

        /// <summary>
        /// Clears the body and camera state but keeps the Photon player and input setup, so Tick
        /// can spawn a new body for the same actor.
        /// </summary>
        static void OnP2Lost()
        {
            _wasActive = false;
            _p2CharRoot = null;
            P2Character = null;
            if (P2Player == null)
            {
                P2Player = null;
                _p2PlayerRoot = null;
            }
            if (P2Cam != null)
            {
                UnityEngine.Object.Destroy(P2Cam.gameObject);
            }
            P2Cam = null;
            P2MainCamera = null;
            MainCamera mc = MainCamera.instance;
            if (mc != null && mc.cam != null)
            {
                // Gives player 1 the full screen back.
                mc.cam.rect = new Rect(0, 0, 1, 1);
            }
            BodyVisibility.Reset();
            P2Fog.Reset();
            SplitExtras.OnP2Lost();
        }

        /// <summary>
        /// Destroys player 2's objects before OnP2Lost drops the references, restores input, then
        /// removes the Photon player if the room still lists its actor. The room and countdown are
        /// cleared so the next Tick starts over.
        /// </summary>
        static void Teardown(bool removePlayer)
        {
            if (P2Character != null)
            {
                UnityEngine.Object.Destroy(P2Character.gameObject);
            }
            if (P2Player != null)
            {
                UnityEngine.Object.Destroy(P2Player.gameObject);
            }
            P2Player = null;
            _p2PlayerRoot = null;
            OnP2Lost();
            RestoreInput();

            if (removePlayer && P2Photon != null)
            {
                try
                {
                    // The removal is guarded and wrapped so a room that already dropped the actor
                    // or rejects the removal only logs a warning, and P2Photon is still cleared.
                    if (_room != null && _room.Players.ContainsKey(P2Photon.ActorNumber))
                    {
                        _room.RemovePlayer(P2Photon);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not remove fake player: " + e.Message);
                }
                P2Photon = null;
            }
            _room = null;
            _spawnAt = -1f;
            Plugin.Log.LogInfo("Split screen stopped.");
        }
    }
}
