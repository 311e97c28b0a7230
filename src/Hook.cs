/*
 * Lets several local players share one game process by keeping one copy of the game's "this local
 * player" state per seat and swapping those copies in and out of the live static fields. Ctx owns
 * the per-seat slots and does the swap. Owners decides which seat a component, item or physics
 * contact belongs to. Patches uses Harmony to wrap game callbacks, physics messages and iterators
 * so each one runs as its owner's seat and then restores the previous seat. Selected fixtures are
 * also rerun once for each guest seat, with that seat's own timers. Ctx.Begin registers the
 * session slots, scene-owned and spawner slots are added and dropped between scenes, and Ctx.End
 * puts seat 1 back and clears everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace PeakSplitScreen
{
    // ===================================================================== The context swap

    static class Ctx
    {
        /// <summary>
        /// Seat whose values are live in the game's fields right now; seats count from 1, and index
        /// 0 of every per-seat array is unused.
        /// </summary>
        internal static int Cur = 1;

        /// <summary>
        /// For every slot in registration order, saves the live value into the outgoing seat's
        /// entry and then loads the incoming seat's entry. For example, with Cur 1, Enter(2) copies
        /// Character.localCharacter into Values[1] and writes Values[2] into the field. Zero or
        /// negative seats and the seat already live do nothing. A slot that throws is reported and
        /// skipped while the others still switch.
        /// </summary>
        internal static void Enter(int who)
        {
            if (who == Cur || who <= 0) return;
            foreach (var s in slots)
                try { s.Values[Cur] = s.Get(); s.Set(s.Values[who]); }
                catch (Exception e) { Patches.Report("switching " + s.Name, e); }
            // Updated after the loop even if some slots failed, so later swaps save into the new
            // seat's entries.
            Cur = who;
        }

        // Register one value per seat; the slot takes the current seat's value at once. View marks
        // registrations that are dropped between scenes.
        static void Add(string name, Func<object> get, Action<object> set, object[] values, bool view, bool inst = false)
        {
            // The live field is written before the slot is listed, so a setter that throws here
            // leaves the slot unregistered.
            var s = new Slot { Name = name, Get = get, Set = set, Values = values, View = view, Inst = inst };
            set(values[Cur]);
            slots.Add(s);
        }

        // A session is beginning: register the fields that mean "this local player", one value per seat.
        internal static void Begin(int count, Photon.Realtime.Player[] players, InputActionAsset[] actions)
        {
            // Photon's local player: each seat gets its own.
            var setLocal = AccessTools.PropertySetter(typeof(LoadBalancingClient), nameof(LoadBalancingClient.LocalPlayer));
            // Seat 1 keeps the client's existing LocalPlayer and seats 2..count take players[i],
            // so players is indexed by seat. Seat1 arrays hold five entries, so count can be at
            // most 4.
            var lp = Seat1(PhotonNetwork.NetworkingClient.LocalPlayer);
            for (int i = 2; i <= count; i++) lp[i] = players[i];
            // LocalPlayer is a property, so the swap goes through its setter on NetworkingClient
            // rather than through a field.
            Add(nameof(LoadBalancingClient.LocalPlayer), () => PhotonNetwork.NetworkingClient.LocalPlayer,
                v => setLocal.Invoke(PhotonNetwork.NetworkingClient, new object[] { v }), lp, false);

            // Only seat 1's value is known here; the other seats start out null.
            AddField(AccessTools.Field(typeof(Character), nameof(Character.localCharacter)), Seat1(Character.localCharacter), false);
            AddField(AccessTools.Field(typeof(Player), nameof(Player.localPlayer)), Seat1(Player.localPlayer), false);

            // CharacterInput's static actions: each seat gets the matching actions from its own asset.
            foreach (var f in typeof(CharacterInput).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only statics holding an InputAction or an InputAction array get per-seat values;
                // every other field is left shared.
                var v = f.GetValue(null);
                if (!(v is InputAction || v is InputAction[])) continue;
                var vals = Seat1(v);
                // Actions are matched by id, so each seat's asset must carry the same action ids.
                // Null array elements stay null, and FindAction yields null for an id the asset
                // lacks.
                for (int i = 2; i <= count; i++)
                    vals[i] = v is InputAction a ? actions[i].FindAction(a.id)
                        : ((InputAction[])v).Select(x => x == null ? null : actions[i].FindAction(x.id)).ToArray();
                // Registered with view false, so these slots survive DropViews and go away only
                // through End.
                AddField(f, vals, false);
            }
        }

        // A per-seat array holding seat 1's value.
        private static object[] Seat1(object v) => new object[] { null, v, null, null, null };

        /// <summary>
        /// The slot is named "Type.field", which is the text Report shows when swapping it fails.
        /// </summary>
        private static void AddField(FieldInfo f, object[] values, bool view)
            => Add(f.DeclaringType.Name + "." + f.Name, Getter(f), Setter(f), values, view);

        // Scene-owned static fields, one value per seat; a seat without its own values takes seat 1's.
        internal static void AddViews(List<FieldInfo> fields, object[][] values)
        {
            // values is indexed [seat][field] and values[1] must not be null. For example, if
            // values[2] is null, seat 2 shares seat 1's object for field j.
            for (int j = 0; j < fields.Count; j++)
            {
                var v = new object[Split.MaxPlayers + 1];
                for (int i = 1; i <= Split.MaxPlayers; i++) v[i] = values[i] != null ? values[i][j] : values[1][j];
                AddField(fields[j], v, true);
            }
        }

        // A spawner's instance fields, replacing the previous spawner's: seat 1 keeps the current value,
        // the other seats start from the fresh one.
        internal static void SetInstanceFields(object inst, string[] names, object[] fresh)
        {
            // Entering seat 1 first leaves seat 1's values live in the previous spawner's fields
            // before their slots are removed. Without it, a guest's value would stay behind in
            // fields that are no longer tracked.
            Enter(1);
            slots.RemoveAll(s => s.Inst);
            for (int i = 0; i < names.Length; i++)
            {
                // Looked up on the instance's runtime type. A missing name is warned about and
                // skipped, and the index i keeps names and fresh aligned.
                var f = AccessTools.Field(inst.GetType(), names[i]);
                if (f == null) { Debug.LogWarning("[SplitScreen] spawner field missing: " + names[i]); continue; }
                var v = new object[Split.MaxPlayers + 1];
                // Cur is 1 after the Enter above, so Add writes v[1] straight back and the field
                // keeps its value. Guests start from fresh[i].
                v[1] = f.GetValue(inst);
                for (int k = 2; k <= Split.MaxPlayers; k++) v[k] = fresh[i];
                Add("spawner." + f.Name, () => f.GetValue(inst), x => f.SetValue(inst, x), v, false, inst: true);
            }
        }

        // Drop the registrations of scene-owned fields.
        internal static void DropViews()
        {
            // Same reason as in SetInstanceFields: seat 1's values must be live before the view
            // slots stop being tracked.
            Enter(1);
            slots.RemoveAll(s => s.View);
        }

        // End the session: every field back to seat 1, nothing registered.
        internal static void End()
        {
            // Seat 1's values stay in the fields once the slots are cleared.
            Enter(1);
            slots.Clear();
        }

        // Static Component fields declared on the types found under the given roots and their base types.
        internal static List<FieldInfo> ComponentStatics(IEnumerable<Transform> roots)
        {
            // Searches inactive children too and walks each type's base types up to, but not
            // including, MonoBehaviour, so statics declared on game base classes are found.
            var types = new HashSet<Type>();
            foreach (var r in roots)
                foreach (var mb in r.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb) for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType) types.Add(t);
            // Keeps static fields that are neither const nor readonly, that hold a Component, and
            // that are declared outside this assembly; the seen set keeps each field only once.
            var seen = new HashSet<FieldInfo>();
            var list = new List<FieldInfo>();
            foreach (var t in types)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral && !f.IsInitOnly
                        && typeof(Component).IsAssignableFrom(f.FieldType)
                        && f.DeclaringType.Assembly != typeof(Ctx).Assembly && seen.Add(f))
                        list.Add(f);
            return list;
        }

        /// <summary>
        /// Enter walks the slots in this order; removals keep the order of the slots that remain.
        /// </summary>
        static readonly List<Slot> slots = new List<Slot>();
        sealed class Slot { public Func<object> Get; public Action<object> Set; public object[] Values; public bool View, Inst; public string Name; }

        /// <summary>
        /// While true, the hook prefixes leave the seat alone. Only RunForOthers sets it, around
        /// its reruns.
        /// </summary>
        internal static bool Reentry;

        /// <summary>
        /// A compiled delegate avoids a reflection call on every swap. If building it fails, the
        /// getter falls back to FieldInfo.GetValue.
        /// </summary>
        static Func<object> Getter(FieldInfo f)
        {
            try { return Expression.Lambda<Func<object>>(Expression.Convert(Expression.Field(null, f), typeof(object))).Compile(); }
            catch { return () => f.GetValue(null); }
        }

        /// <summary>
        /// The compiled body casts or unboxes the object to the field's type before assigning it.
        /// If compiling fails, the setter falls back to FieldInfo.SetValue.
        /// </summary>
        static Action<object> Setter(FieldInfo f)
        {
            try
            {
                var v = Expression.Parameter(typeof(object));
                return Expression.Lambda<Action<object>>(
                    Expression.Assign(Expression.Field(null, f), Expression.Convert(v, f.FieldType)), v).Compile();
            }
            catch { return v => f.SetValue(null, v); }
        }
    }

    // ================================================================ Which player a game object belongs to

    static class Owners
    {
        // Scene roots and the seat owning everything under them.
        internal static readonly Dictionary<Transform, int> Roots = new Dictionary<Transform, int>();

        /// <summary>
        /// cache maps a component's instance id to its seat. items maps a component id to its Item,
        /// so the item's seat is worked out again on each call. hitChars maps a collider id to the
        /// Character above it, and a null result is stored too.
        /// </summary>
        static readonly Dictionary<int, int> cache = new Dictionary<int, int>();
        static readonly Dictionary<int, Item> items = new Dictionary<int, Item>();
        static readonly Dictionary<int, Character> hitChars = new Dictionary<int, Character>();

        internal static void Clear() { cache.Clear(); items.Clear(); hitChars.Clear(); }

        // The seat owning a component: the item it belongs to, then the scene root it sits under,
        // then the owner of its PhotonView.
        internal static int Of(Component c)
        {
            // A null or destroyed component counts as seat 1.
            if (!c) return 1;
            var id = c.GetInstanceID();
            Item it;
            // Items are checked before the seat cache, so a carried item follows whoever holds it
            // now.
            if (items.TryGetValue(id, out it)) return OfItem(it);
            int seat;
            if (cache.TryGetValue(id, out seat)) return seat;

            var item = c.GetComponentInParent<Item>(true);
            if (item) { items[id] = item; return OfItem(item); }

            seat = 0;
            // The first root in dictionary enumeration order that contains the component decides
            // the seat.
            foreach (var kv in Roots)
                if (kv.Key && c.transform.IsChildOf(kv.Key)) { seat = kv.Value; break; }

            // A view without a viewID belongs to whoever is running.
            if (seat == 0)
            {
                var pv = c.GetComponentInParent<PhotonView>(true);
                // This result is not cached, so once the view gets an id later lookups go through
                // its owner instead.
                if (pv && pv.ViewID == 0) return Ctx.Cur;
                // With no PhotonView at all, OfView gives 1, and that 1 is cached.
                seat = OfView(pv); // nothing else to go on
            }

            cache[id] = seat;
            return seat;
        }

        /// <summary>
        /// A held item belongs to its holder's seat, and a loose item to its own view's owner. For
        /// example, an item owned by seat 1 but held by seat 2's character gives 2.
        /// </summary>
        static int OfItem(Item it)
        {
            if (!it) return 1;
            var holder = it.holderCharacter;
            return OfView(holder ? holder.photonView : it.photonView);
        }

        /// <summary>
        /// Split.SeatOf returning 0 means an actor no seat claims, which falls back to seat 1, as a
        /// missing view does.
        /// </summary>
        internal static int OfView(PhotonView v)
        {
            if (!v) return 1;
            int seat = Split.SeatOf(v.OwnerActorNr);
            return seat != 0 ? seat : 1;
        }

        // Who a physics message is about: its collider's character (triggers, collisions).
        internal static int OfHit(Component self, object arg)
        {
            // A Collision argument is reduced to its collider; anything else falls back to the
            // owner of self.
            var col = arg as Collider ?? (arg as Collision)?.collider;
            if (!col) return Of(self);
            var id = col.GetInstanceID();
            // A collider with no Character above it is remembered as null, so later hits skip the
            // search and go to Of(self).
            if (!hitChars.TryGetValue(id, out var ch)) hitChars[id] = ch = col.GetComponentInParent<Character>();
            return ch ? OfView(ch.photonView) : Of(self);
        }
    }

    // ================================================================================= Hooks and callbacks

    static class Patches
    {
        /// <summary>
        /// Wraps one of this class's static methods, found by name, as a Harmony patch method.
        /// </summary>
        static HarmonyMethod M(string name) => new HarmonyMethod(typeof(Patches), name);

        internal static void Apply(Harmony h)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int ok = 0, skip = 0;
            Type[] types;
            // If some types fail to load, the ones that did load are still patched.
            try { types = typeof(Character).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

            foreach (var t in types)
            {
                // Only non-generic MonoBehaviours whose code touches local-player state get
                // wrapped.
                if (!typeof(MonoBehaviour).IsAssignableFrom(t) || t.IsGenericTypeDefinition || !UsesLocalPlayer(t)) continue;
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    int n = m.GetParameters().Length;
                    // Harmony's argument order is prefix, postfix, transpiler, finalizer. A patch
                    // that throws is counted as skipped and is not rethrown.
                    try
                    {
                        if (Callbacks.Contains(m.Name) && n == 0)
                        {
                            // Twice is matched on the short type name, and only those types get
                            // RunForOthers as a postfix.
                            h.Patch(m, M(nameof(Pre)), Twice.Contains(t.Name) ? M(nameof(RunForOthers)) : null, null, M(nameof(Fin)));
                            ok++;
                        }
                        else if (Hits.Contains(m.Name) && n == 1)
                        {
                            // Physics messages take one argument, the Collider or Collision, which
                            // PreHit reads to pick the seat.
                            h.Patch(m, M(nameof(PreHit)), null, null, M(nameof(Fin))); ok++;
                        }
                    }
                    catch { skip++; }
                }
                // Nested iterators are patched at MoveNext, so each resumption of a coroutine also
                // runs under a chosen seat.
                foreach (var nested in AllNested(t))
                {
                    // self is null when the iterator has no enclosing-instance field; PreIter then
                    // falls back to the current seat.
                    var self = nested.GetField("<>4__this", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    var mn = nested.GetMethod("MoveNext", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (mn == null || !typeof(IEnumerator).IsAssignableFrom(nested) || nested.IsGenericTypeDefinition) continue;
                    // Only types that pass the check are recorded, and PreIter ignores any
                    // iterator missing from this map.
                    iterSelf[nested] = self;
                    try { h.Patch(mn, M(nameof(PreIter)), null, null, M(nameof(Fin))); ok++; } catch { skip++; }
                }
            }

            // These two are patched whether or not their types use local state, and outside any
            // try, so a failure here throws out of Apply.
            h.Patch(AccessTools.Method(typeof(CollisionModifier), nameof(CollisionModifier.Collide)), M(nameof(AsToucher)), null, null, M(nameof(Fin)));
            h.Patch(AccessTools.Method(typeof(VenusFlyTrap), "FixedUpdate"), M(nameof(AsTrapVictim)));
            Debug.Log($"[SplitScreen] wrapped {ok} game methods ({skip} skipped) in {sw.ElapsedMilliseconds} ms");
        }

        // Every nested type of t, at any depth.
        static IEnumerable<Type> AllNested(Type t)
        {
            // Depth-first: each nested type comes before its own nested types.
            foreach (var nt in t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                yield return nt;
                foreach (var d in AllNested(nt)) yield return d;
            }
        }

        // The component a coroutine belongs to, found by following captured `this` fields up to 4 levels.
        static Component OwnerObject(object o)
        {
            // Starts with o itself and follows at most four enclosing-instance links, stopping at
            // the first Component. It returns null if none is reached.
            for (int i = 0; i < 4 && o != null; i++)
            {
                if (o is Component c) return c;
                o = o.GetType().GetField("<>4__this", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(o);
            }
            return null;
        }

        /// <summary>
        /// True as soon as any method or constructor of t or of its nested types refers to a member
        /// IsLocalState accepts.
        /// </summary>
        static bool UsesLocalPlayer(Type t)
        {
            foreach (var tt in new[] { t }.Concat(AllNested(t)))
            {
                foreach (var m in tt.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Cast<MethodBase>()
                         .Concat(tt.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)))
                {
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    IEnumerable<KeyValuePair<System.Reflection.Emit.OpCode, object>> body;
                    // A body that cannot be read is skipped, and the search goes on with the next
                    // member.
                    try { body = PatchProcessor.ReadMethodBody(m); } catch { continue; }
                    try
                    {
                        foreach (var inst in body)
                            if (inst.Value is MemberInfo mi && IsLocalState(mi)) return true;
                    }
                    catch { /* malformed body: judge by what was read before the failure */ }
                }
            }
            return false;
        }

        // A field read or a method called that the game uses to mean "this local player" - which is what
        // Split redirects per player (registered statics, the LocalPlayer global, two PhotonNetwork checks).
        static bool IsLocalState(MemberInfo mi)
        {
            // Property reads appear in method bodies as get_ calls, so get_LocalPlayer stands for
            // reading PhotonNetwork.LocalPlayer.
            var owner = mi.DeclaringType;
            if (owner == null) return false;
            if (mi is FieldInfo f) return f.IsStatic && CtxTypes.Contains(owner);
            var met = mi as MethodBase;
            if (met == null) return false;
            if (owner == typeof(PhotonNetwork)) return met.Name == "get_LocalPlayer" || met.Name == "get_IsMasterClient";
            if (owner == typeof(Character)) return met.IsStatic || met.Name == "get_IsLocal";
            // A call on Singleton<T> counts when T is one of the context types.
            if (owner.IsGenericType && owner.GetGenericTypeDefinition() == typeof(Singleton<>))
                return CtxTypes.Contains(owner.GetGenericArguments()[0]);
            // These two are matched by name alone, and any method declared on them counts.
            if (owner.Name == "ISessionAPI" || owner.Name == "NetCode") return true;
            return met.IsStatic && CtxTypes.Contains(owner);
        }

        static readonly HashSet<string> reported = new HashSet<string>();
        internal static void Report(string where, Exception e)
        {
            // Each location and exception type pair is logged once. For example, a repeated
            // NullReferenceException in "Pre Campfire" appears a single time.
            if (reported.Add(where + e.GetType().Name)) Debug.LogError($"[SplitScreen] error in {where}: {e}");
        }

        static readonly HashSet<string> Callbacks = new HashSet<string>
            { "Start", "Update", "LateUpdate", "FixedUpdate", "OnEnable", "OnDisable" };
        static readonly HashSet<string> Hits = new HashSet<string>
            { "OnTriggerEnter", "OnTriggerStay", "OnTriggerExit", "OnCollisionEnter", "OnCollisionStay", "OnCollisionExit" };
        static readonly HashSet<string> Twice = new HashSet<string>
        {
            "Campfire", "Fog", "HotSun", "Lava", "StatusFieldBase", "StatusEmitter", "WindChillZone", "PlayerMoveZone", "SpecialDayZone",
            "InjurySphere", "AntiSphere", "FogSafeZoneManager", "FallPost", "PassOutPost", "TombCheck",
            "FogSphere",
        };

        /// <summary>
        /// Timer fields: a guest's first rerun starts from the fixture's own value.
        /// </summary>
        static readonly string[] TimerNames = { "counter", "timeSinceLastTick", "hasBeenActiveFor", "beenBurningFor", "_life" };

        // Per-fixture state and accumulated time for the guest seats.
        static readonly Dictionary<Type, (FieldInfo f, bool isTimer)[]> timers = new Dictionary<Type, (FieldInfo, bool)[]>();
        /// <summary>
        /// Key: fixture instance id, seat, and index into that type's field table.
        /// </summary>
        static readonly Dictionary<(int inst, int seat, int i), object> seatTimers = new Dictionary<(int, int, int), object>();
        static readonly Dictionary<MethodBase, HarmonyLib.FastInvokeHandler> fastCall = new Dictionary<MethodBase, HarmonyLib.FastInvokeHandler>();
        static readonly object[] noArgs = new object[0];

        /// <summary>
        /// Per-seat state fields: a guest's first rerun starts from the type's default.
        /// </summary>
        static readonly string[] SeatStateNames = { "inZone", "isOverlapPriority", "inflicting", "lastEnteredTime", "characterInsideBounds", "inBounds", "localCharacterInsideBounds", "observedCharacterInsideBounds", "_timebuffLastApplied" };

        static readonly HashSet<Type> CtxTypes = new HashSet<Type>
        {
            typeof(Character), typeof(Player), typeof(CharacterInput), typeof(MainCamera), typeof(GUIManager), typeof(Interaction), typeof(MainCameraMovement),
        };

        // The character a flytrap holds.
        static readonly AccessTools.FieldRef<VenusFlyTrap, Character> trapVictim =
            AccessTools.FieldRefAccess<VenusFlyTrap, Character>("_targetPlayer");

        // Field referencing the enclosing instance when a coroutine's body method is patched directly.
        static readonly Dictionary<Type, FieldInfo> iterSelf = new Dictionary<Type, FieldInfo>();
        // The seat recorded for each iterator the first time it runs (weak keys).
        static readonly ConditionalWeakTable<object, object> iterSeat = new ConditionalWeakTable<object, object>();

        // ---------------------------------------------------------- Prefix / postfix per game call

        // Every wrapped game method runs as its owner's seat; Fin puts the previous seat back.
        static void Pre(Component __instance, out int __state)
        {
            // The seat to restore is saved before anything can throw, so Fin always gets it.
            __state = Ctx.Cur;
            try { if (Split.Active && !Ctx.Reentry) Ctx.Enter(Owners.Of(__instance)); }
            catch (Exception e) { Report("Pre " + __instance?.GetType().Name, e); }
        }

        // CollisionModifier.Collide runs as the seat of the character it touches.
        static void AsToucher(Character character, out int __state)
        {
            __state = Ctx.Cur;
            if (!Split.Active || Ctx.Reentry || !character) return;
            // A character with no seat (0) leaves the current seat live.
            int seat = Split.SeatOfChar(character);
            if (seat > 0 && seat != Ctx.Cur) Ctx.Enter(seat);
        }

        // VenusFlyTrap.FixedUpdate runs as the seat of the character it holds.
        static void AsTrapVictim(VenusFlyTrap __instance)
        {
            if (!Split.Active || Ctx.Reentry) return;
            var c = trapVictim(__instance);
            // An empty trap gives seat 0, which causes no switch.
            int seat = c ? Split.SeatOfChar(c) : 0;
            if (seat > 0 && seat != Ctx.Cur) Ctx.Enter(seat);
        }

        static void PreHit(Component __instance, object[] __args, out int __state)
        {
            __state = Ctx.Cur;
            // __args[0] is the Collider or Collision passed to the physics message.
            try { if (Split.Active && !Ctx.Reentry) Ctx.Enter(Owners.OfHit(__instance, __args[0])); }
            catch (Exception e) { Report("PreHit " + __instance?.GetType().Name, e); }
        }

        static void PreIter(object __instance, out int __state)
        {
            __state = Ctx.Cur;
            try
            {
                if (!Split.Active || Ctx.Reentry || !iterSelf.TryGetValue(__instance.GetType(), out var selfField)) return;
                if (!iterSeat.TryGetValue(__instance, out var seat))
                {
                    // A coroutine started by a guest stays the guest's; otherwise it belongs to its component's owner.
                    var owner = OwnerObject(selfField?.GetValue(__instance));
                    // A guest seat already live wins, then the owner component's seat, then the
                    // current seat. For example, a coroutine first stepped inside seat 2's Update
                    // records 2 and runs as seat 2 whenever the game later resumes it.
                    seat = Ctx.Cur >= 2 ? Ctx.Cur : owner ? Owners.Of(owner) : Ctx.Cur;
                    // The seat is stored boxed, and the weak key lets finished iterators be
                    // collected without being removed.
                    iterSeat.Add(__instance, seat);
                    if ((int)seat >= 2) Debug.Log($"[SplitScreen] coroutine for player {seat}: " + __instance.GetType().Name);
                }
                Ctx.Enter((int)seat);
            }
            catch (Exception e) { Report("PreIter " + __instance?.GetType().Name, e); }
        }

        internal static Exception Fin(int __state, Exception __exception)
        {
            // Returning __exception unchanged passes any exception from the game method on, as
            // Harmony finalizers do.
            try { if (Ctx.Cur != __state) Ctx.Enter(__state); }
            catch (Exception e) { Report("Fin", e); }
            return __exception;
        }

        // Run a fixture's callback again for each other split player with a character, each with its own
        // copy of the fixture's timers and state; the fixture's own values are put back afterwards.
        static void RunForOthers(Component __instance, MethodBase __originalMethod)
        {
            // Runs only from seat 1's pass over a fixture that seat 1 owns, and only while some
            // guest has a character.
            if (!Split.Active || Ctx.Reentry || Ctx.Cur != 1 || !Split.AnyExtraSpawned || Owners.Of(__instance) != 1) return;

            var t = __instance.GetType();
            if (!timers.TryGetValue(t, out var tm))
            {
                // Built once per type, keeping only names that exist as instance float, bool or
                // int fields.
                timers[t] = tm = TimerNames.Select(n => (f: AccessTools.Field(t, n), isTimer: true))
                    .Concat(SeatStateNames.Select(n => (f: AccessTools.Field(t, n), isTimer: false)))
                    .Where(x => x.f != null && !x.f.IsStatic && (x.f.FieldType == typeof(float) || x.f.FieldType == typeof(bool) || x.f.FieldType == typeof(int))).ToArray();
            }
            if (!fastCall.TryGetValue(__originalMethod, out var orig))
                fastCall[__originalMethod] = orig = HarmonyLib.MethodInvoker.GetHandler((MethodInfo)__originalMethod, true);

            int fixtureId = __instance.GetInstanceID();
            var mine = new object[tm.Length];
            // The fixture's own values, restored after all guests have run.
            for (int i = 0; i < tm.Length; i++) mine[i] = tm[i].f.GetValue(__instance);

            Ctx.Reentry = true;
            try
            {
                // Seats without a character are skipped.
                for (int p = 2; p <= Split.Count; p++)
                {
                    if (!Split.HasChar(p)) continue;
                    // On a seat's first rerun, timers copy the fixture's value and state fields
                    // take their default. For example, counter 3.5 and inZone true start as 3.5
                    // and false, and later reruns start from what that seat's last run left.
                    for (int i = 0; i < tm.Length; i++)
                        tm[i].f.SetValue(__instance, seatTimers.TryGetValue((fixtureId, p, i), out var v) ? v : (tm[i].isTimer ? mine[i] : Activator.CreateInstance(tm[i].f.FieldType)));
                    // A guest's exception is logged as a warning, and the loop moves on to the
                    // next seat.
                    try { Ctx.Enter(p); orig(__instance, noArgs); }
                    catch (Exception e) { Debug.LogWarning($"[SplitScreen] {t.Name} for player {p}: {e.InnerException?.Message ?? e.Message}"); }
                    finally { Ctx.Enter(1); for (int i = 0; i < tm.Length; i++) seatTimers[(fixtureId, p, i)] = tm[i].f.GetValue(__instance); }
                }
            }
            finally { for (int i = 0; i < tm.Length; i++) tm[i].f.SetValue(__instance, mine[i]); Ctx.Reentry = false; }
        }
    }
}
