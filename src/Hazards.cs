/*
 * Player 2 is exposed to world hazards by Harmony patches that run after or around each hazard's
 * own code. Apply installs them. Most postfixes bracket a second run between Begin and End, so the
 * game's local-character lookups resolve to player 2. Per-instance timers live in weak tables
 * keyed by the hazard object; each is swapped into the hazard's fields for the second run and
 * swapped back in a finally block. Collision hazards pair a prefix that may call Begin with a
 * finalizer that calls End only when the prefix did.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PeakSplitScreen
{
    /// <summary>Most hazards act on Character.localCharacter, so each one is run a
    /// second time for player 2, either inside the split context or directly against
    /// his character. Hazards that keep their own timers get a separate copy of those
    /// timers for player 2, swapped in around the second run. Collision and trigger
    /// hazards run in player 2's context when his character is the one touched.</summary>
    internal static class Hazards
    {
        /// <summary>
        /// Covers static, non-public members, so the private static patch methods below can be
        /// found by name with GetMethod.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Must run before any patched hazard updates, because Post and Wrap read _h and every
        /// patch method depends on it.
        /// </summary>
        public static void Apply(Harmony h)
        {
            _h = h;
            // Postfixes run after the original update, so player 1's pass always happens first in
            // each frame.
            Post(typeof(StatusEmitter), "Update", "EmitterPost");
            Post(typeof(Fog), "Update", "FogPost");
            Post(typeof(FogSphere), "Update", "FogSpherePost");
            Post(typeof(WindChillZone), "Update", "WindUpdatePost");
            Post(typeof(WindChillZone), "FixedUpdate", "WindFixedPost");
            Post(typeof(Lava), "Update", "LavaUpdatePost");
            Post(typeof(Lava), "FixedUpdate", "LavaFixedPost");
            Post(typeof(HotSun), "Update", "HotSunPost");
            Post(typeof(InjurySphere), "Update", "InjurySpherePost");
            Post(typeof(BananaPeel), "Update", "BananaPost");
            Wrap(typeof(Campfire), "Update", "CampfirePre", "CampfirePost");
            // A finalizer rather than a postfix, so End still runs when the original method throws
            // and the split context is not left open.
            Wrap(typeof(SwingingAxe), "OnCollisionEnter", "CollisionPre", "ContextFinal", true);
            Wrap(typeof(SlipperyJellyfish), "OnTriggerEnter", "TriggerPre", "ContextFinal", true);
            Wrap(typeof(TombTrigger), "OnTriggerEnter", "TriggerPre", "ContextFinal", true);
            Wrap(typeof(BreakableBridge), "OnBridgeCollision", "CharacterPre", "ContextFinal", true);
            // The field is registered only if it exists, paired with a new empty dictionary; what
            // SplitExtras does with the pair is decided there.
            var reg = typeof(StatusEmitter).GetField("overlapPreventedStatusEmitters", All);
            if (reg != null) SplitExtras.RegisterSwap(reg, new Dictionary<string, StatusEmitter>());
        }

        private static void Post(Type t, string method, string postfix)
        {
            // DeclaredMethod ignores inherited methods. A null target only logs a warning, so that
            // hazard then simply never runs for player 2.
            var target = AccessTools.DeclaredMethod(t, method);
            if (target == null) { Plugin.Log.LogWarning("Hazard not found, player 2 is immune to it: " + t.Name + "." + method); return; }
            try
            {
                _h.Patch(target, postfix: new HarmonyMethod(typeof(Hazards).GetMethod(postfix, All)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not patch " + t.Name + "." + method + ": " + e.Message); }
        }

        private static void Wrap(Type t, string method, string prefix, string post, bool finalizer = false)
        {
            var target = AccessTools.DeclaredMethod(t, method);
            if (target == null) { Plugin.Log.LogWarning("Hazard not found, player 2 is immune to it: " + t.Name + "." + method); return; }
            var pre = new HarmonyMethod(typeof(Hazards).GetMethod(prefix, All));
            var postMethod = new HarmonyMethod(typeof(Hazards).GetMethod(post, All));
            try
            {
                // With finalizer set, the post method is installed as a finalizer; otherwise it is
                // an ordinary postfix.
                if (finalizer) _h.Patch(target, prefix: pre, finalizer: postMethod);
                else _h.Patch(target, prefix: pre, postfix: postMethod);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not patch " + t.Name + "." + method + ": " + e.Message); }
        }

        /// <summary>
        /// Holds player 2's copies of the three StatusEmitter fields that EmitterPost swaps in.
        /// </summary>
        private sealed class Slot { public float time; public bool inZone, priority; }
        /// <summary>
        /// One float, used as player 2's counter by Lava, HotSun and Campfire.
        /// </summary>
        private sealed class Num { public float value; }
        /// <summary>
        /// Carries the zone flag and wind factor from WindUpdatePost to WindFixedPost for the same
        /// zone.
        /// </summary>
        private sealed class Wind { public bool inside; public float factor; }
        private static readonly ConditionalWeakTable<StatusEmitter, Slot> Emitters = new ConditionalWeakTable<StatusEmitter, Slot>();
        /// <summary>
        /// Keyed by MonoBehaviour so Lava, HotSun and Campfire share one table; each instance still
        /// gets its own entry, starting at 0.
        /// </summary>
        private static readonly ConditionalWeakTable<MonoBehaviour, Num> Counters = new ConditionalWeakTable<MonoBehaviour, Num>();
        private static readonly ConditionalWeakTable<WindChillZone, Wind> Winds = new ConditionalWeakTable<WindChillZone, Wind>();

        private static Harmony _h;
        /// <summary>
        /// True while a second run is in progress. It stops the recursive call of the patched
        /// method from starting another run.
        /// </summary>
        private static bool _busy;

        private static bool Begin()
        {
            // Fails when a run is already underway, split-screen is off, or some other code
            // already holds the split context.
            if (_busy || !SplitManager.Active || SplitContext.Active) return false;
            // If Enter fails, nothing has been changed yet, so returning false leaves no cleanup
            // for End.
            if (!SplitContext.Enter()) return false;
            _busy = true; // after Enter: a re-entered update must take the plain path
            return true;
        }

        /// <summary>
        /// Callers pair this with every Begin that returned true, in a finally block.
        /// </summary>
        private static void End() { _busy = false; SplitContext.Exit(); }

        private static void Report(string what, Exception e)
        {
            Plugin.Log.LogWarning("Hazard for player 2 failed (" + what + "): " + e.Message);
        }

        // Each emitter keeps player 2's own tick timer, zone flag and overlap
        // priority, installed around a second run of its update.
        private static void EmitterPost(StatusEmitter __instance)
        {
            if (!Begin()) return;
            try
            {
                var emitter = __instance;
                Slot slot;
                // A slot is created only once player 2 comes within radius plus outerFade. With
                // radius 5 and outerFade 2 that means closer than 7 units. Until then the return
                // still passes through the outer finally and End.
                if (!Emitters.TryGetValue(emitter, out slot))
                {
                    if (Vector3.Distance(Character.localCharacter.Center, emitter.transform.position) >=
                        emitter.radius + emitter.outerFade) return;
                    slot = new Slot();
                    Emitters.Add(emitter, slot);
                }
                // Player 1's values are saved here. A new slot starts with time 0 and both flags
                // false.
                float time = emitter.timeSinceLastTick;
                bool zone = emitter.inZone;
                bool priority = emitter.isOverlapPriority;
                emitter.timeSinceLastTick = slot.time;
                emitter.inZone = slot.inZone;
                emitter.isOverlapPriority = slot.priority;
                // Calling the patched Update fires this postfix again, but Begin then returns
                // false, so there is no recursion.
                try { emitter.Update(); }
                finally
                {
                    slot.time = emitter.timeSinceLastTick;
                    slot.inZone = emitter.inZone;
                    slot.priority = emitter.isOverlapPriority;
                    emitter.timeSinceLastTick = time;
                    emitter.inZone = zone;
                    emitter.isOverlapPriority = priority;
                }
            }
            catch (Exception e) { Report("status cloud", e); }
            finally { End(); }
        }

        // The fog's cold step runs again with player 2 as the local character.
        private static void FogPost(Fog __instance)
        {
            // Checked before Begin, so a fog without stops or a disabled fog never enters the
            // split context.
            if (__instance.stops == null || !__instance.enabled) return;
            if (!Begin()) return;
            try
            {
                // Inside the context Character.localCharacter is player 2, so the cold goes to
                // him.
                __instance.MakePlayerCold();
                // isInFog is set only when fogParticles exist; it is true while his center is
                // below the fog object's height.
                if (__instance.fogParticles != null)
                    Character.localCharacter.data.isInFog = Character.localCharacter.Center.y < __instance.transform.position.y;
            }
            catch (Exception e) { Report("fog", e); }
            finally { End(); }
        }

        // The fog sphere's effect is redone in outline directly on player 2's character.
        private static void FogSpherePost(FogSphere __instance)
        {
            var character = SplitManager.P2Character;
            // Works on P2Character directly, without a context. It is skipped while a context is
            // active and outside play mode.
            if (character == null || SplitContext.Active || !Application.isPlaying) return;
            try
            {
                // Reset each frame, so the flag is true only when every check below passes.
                character.data.isInFog = false;
                if (!Mathf.Approximately(__instance.ENABLE, 1f)) return;
                // Inside the sphere (distance at most currentSize) there is no effect; only
                // outside it does the fog act.
                if (Vector3.Distance(__instance.fogPoint, character.Center) <= __instance.currentSize) return;
                // Rates are per second. At deltaTime 0.02, cold rises by 0.0105 × 0.02 = 0.00021
                // per frame.
                if (character.data.isSkeleton)
                    character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.0013125f * Time.deltaTime, false);
                else
                    character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.0105f * Time.deltaTime, false);
                character.data.isInFog = true;
            }
            catch (Exception e) { Report("fog sphere", e); }
        }

        // The status is applied to player 2 in Update and the wind factor it yields
        // is kept per zone, then put back in place for his wind force in FixedUpdate.
        private static void WindUpdatePost(WindChillZone __instance)
        {
            var character = SplitManager.P2Character;
            if (character == null || SplitContext.Active) return;
            try
            {
                // GetOrCreateValue makes sure WindFixedPost finds an entry once Update has run for
                // this zone.
                var wind = Winds.GetOrCreateValue(__instance);
                wind.inside = __instance.windZoneBounds.Contains(character.Center);
                // Cleared first, so outside the zone or with wind off his stored factor is 0.
                wind.factor = 0f;
                if (!wind.inside || !__instance.windActive) return;
                // ApplyStatus changes windPlayerFactor for the character it is given. His result
                // is kept and player 1's value is put back.
                float temp = __instance.windPlayerFactor;
                __instance.ApplyStatus(character);
                wind.factor = __instance.windPlayerFactor;
                __instance.windPlayerFactor = temp;
            }
            catch (Exception e) { Report("wind", e); }
        }

        private static void WindFixedPost(WindChillZone __instance)
        {
            var character = SplitManager.P2Character;
            if (character == null || SplitContext.Active) return;
            try
            {
                Wind wind;
                // Force is added only after Update has recorded him inside an active zone.
                if (!Winds.TryGetValue(__instance, out wind) || !wind.inside || !__instance.windActive) return;
                // The same delay gate applies: no force until timeSpentWaiting reaches
                // delayBeforeForce.
                if (__instance.timeSpentWaiting < __instance.delayBeforeForce) return;
                float temp = __instance.windPlayerFactor;
                __instance.windPlayerFactor = wind.factor;
                // The finally puts player 1's factor back even if the force call throws.
                try { __instance.AddWindForceToCharacter(character, __instance.currentForceMult); }
                finally { __instance.windPlayerFactor = temp; }
            }
            catch (Exception e) { Report("wind force", e); }
        }

        // Lava and HotSun keep a heat counter; player 2 gets a counter of his own,
        // swapped in around the second run.
        private static void LavaUpdatePost(Lava __instance)
        {
            if (!Begin()) return;
            try
            {
                // Player 2's counter starts at 0 the first time he meets this lava.
                var p2Counter = Counters.GetOrCreateValue(__instance);
                float p1Value = __instance.counter;
                __instance.counter = p2Counter.value;
                try { __instance.Heat(); }
                finally
                {
                    p2Counter.value = __instance.counter;
                    __instance.counter = p1Value;
                }
            }
            catch (Exception e) { Report("lava heat", e); }
            finally { End(); }
        }

        private static void LavaFixedPost(Lava __instance)
        {
            if (!Begin()) return;
            // DoEffects runs in his context with no counter swap, so it shares the lava's own
            // state.
            try { __instance.DoEffects(); }
            catch (Exception e) { Report("lava", e); }
            finally { End(); }
        }

        private static void HotSunPost(HotSun __instance)
        {
            // isPlaying is checked first so Begin is not entered outside play mode.
            if (!Application.isPlaying || !Begin()) return;
            try
            {
                var p2Counter = Counters.GetOrCreateValue(__instance);
                float p1Value = __instance.counter;
                __instance.counter = p2Counter.value;
                try { __instance.Update(); }
                finally
                {
                    p2Counter.value = __instance.counter;
                    __instance.counter = p1Value;
                }
            }
            catch (Exception e) { Report("sun", e); }
            finally { End(); }
        }

        // Injury zones run their update a second time for player 2.
        private static void InjurySpherePost(InjurySphere __instance)
        {
            if (!Begin()) return;
            try { __instance.Update(); }
            catch (Exception e) { Report("injury zone", e); }
            finally { End(); }
        }

        private static void BananaPost(BananaPeel __instance)
        {
            if (!Begin()) return;
            try
            {
                // deltaTime is taken off the peel's counter before the second Update; this counter
                // is not swapped per player.
                __instance.counter -= Time.deltaTime;
                __instance.Update();
            }
            catch (Exception e) { Report("banana peel", e); }
            finally { End(); }
        }

        // Campfire protection runs again for player 2 with his own buff timer; a
        // fire that started this frame also gives him its boost when he is close.
        private static void CampfirePre(Campfire __instance, out bool __state)
        {
            // Records fireHasStarted before the original Update, so the postfix can tell whether
            // the fire started during this call.
            __state = __instance.fireHasStarted;
        }

        private static void CampfirePost(Campfire __instance, bool __state)
        {
            if (!__instance.Lit) return;
            // True only in the call where Update switched fireHasStarted from false to true.
            // Computed before Begin, because a later early return would skip the boost anyway.
            bool startedNow = !__state && __instance.fireHasStarted;
            if (!Begin()) return;
            try
            {
                // Read inside the context, so this is player 2.
                var character = Character.localCharacter;
                var p2Counter = Counters.GetOrCreateValue(__instance);
                float p1Value = __instance._timebuffLastApplied;
                __instance._timebuffLastApplied = p2Counter.value;
                try { __instance.ApplyCampfireProtection(); }
                finally
                {
                    p2Counter.value = __instance._timebuffLastApplied;
                    __instance._timebuffLastApplied = p1Value;
                }
                // The boost needs him within moraleBoostRadius of the fire; injury and anxiety
                // each drop by 0.2.
                if (startedNow && Vector3.Distance(__instance.transform.position, character.Center) <= __instance.moraleBoostRadius)
                {
                    character.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, -0.2f, false);
                    character.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Anxiety, -0.2f, false);
                }
            }
            catch (Exception e) { Report("campfire", e); }
            finally { End(); }
        }

        // Collision and trigger hazards run in player 2's context when his
        // character is the one touched.
        private static void CollisionPre(Collision __0, out bool __state)
        {
            // Short-circuiting means Begin is called only when player 2's own collider was hit.
            // __state records whether End is owed.
            __state = __0 != null && __0.collider != null && Touches(__0.collider) && Begin();
        }

        private static void TriggerPre(Collider __0, out bool __state)
        {
            __state = __0 != null && Touches(__0) && Begin();
        }

        private static void CharacterPre(Character __0, out bool __state)
        {
            __state = __0 != null && ReferenceEquals(__0, SplitManager.P2Character) && Begin();
        }

        private static void ContextFinal(bool __state)
        {
            // As a finalizer this runs even when the original method throws, and it closes only a
            // context its prefix opened.
            if (__state) End();
        }

        private static bool Touches(Collider c)
        {
            var p2 = SplitManager.P2Character;
            // Roots are compared, so a collider on any child object of his character counts as
            // touching him.
            return p2 != null && ReferenceEquals(c.transform.root, p2.transform.root);
        }
    }
}
