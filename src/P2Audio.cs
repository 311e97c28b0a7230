using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using UnityEngine.SceneManagement;

namespace PeakSplitScreen
{
    // Spatial audio: the game pans/attenuates sound toward MainCamera.instance, which
    // in split-screen is P1's. While SFX_Player.PlaySFX runs, the prefix/finalizer
    // swaps the singleton for the camera nearer the sound.
    //
    // Stereo separation for world sources is applied in the PostLateUpdate queue,
    // just before the audio update, and undone at the start of EarlyUpdate. Each
    // audible source's loudness is predicted for both listeners from its own distance
    // falloff; the pan blends both ears' directions and the gain follows the louder
    // listener.
    //
    // Audibility requires mute false and isPlaying, so paused sources are not counted.
    // Values overwritten by anything else are counted rather than undone.
    internal static partial class P2Audio
    {
        public static void Apply(Harmony h)
        {
            h.Patch(
                original: AccessTools.Method(typeof(SFX_Player), nameof(SFX_Player.PlaySFX)),
                prefix: new HarmonyMethod(typeof(P2Audio), nameof(PlayPrefix)),
                finalizer: new HarmonyMethod(typeof(P2Audio), nameof(PlayFinalizer)));

            // Distance test for paused loops, see LoopPrefix at the bottom of the file.
            h.Patch(
                original: AccessTools.Method(typeof(EnvironmentLoopHelper), nameof(EnvironmentLoopHelper.Update)),
                prefix: new HarmonyMethod(typeof(P2Audio), nameof(LoopPrefix)));

            Install();
        }

        // ---- PLAYER LOOP ------------------------------------------------------
        // One step at the front of EarlyUpdate for the restore, one just before
        // PostLateUpdate.UpdateAudio for the rebalance.
        static int _lastApplyFrame = -1;

        // Reinstalls the steps when the apply step has not run for more than 10 frames.
        public static void Watchdog()
        {
            // Reinstall only when the apply step has been silent for more than 10 frames, and
            // never in the first 10 frames. For example, at frame 25 with the last apply at frame
            // 12 the gap is 13, so the steps are installed again.
            if (Time.frameCount - _lastApplyFrame <= 10 || Time.frameCount <= 10)
            {
                return;
            }
            Install();
        }

        static void Install()
        {
            try
            {
                PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
                if (loop.subSystemList == null)
                {
                    return;
                }
                bool gotRestore = false;
                bool gotApply = false;
                for (int i = 0; i < loop.subSystemList.Length; i++)
                {
                    PlayerLoopSystem stage = loop.subSystemList[i];
                    List<PlayerLoopSystem> list = new List<PlayerLoopSystem>(stage.subSystemList ?? new PlayerLoopSystem[0]);
                    // A second install finds its own earlier steps already in the loop.
                    list.RemoveAll((PlayerLoopSystem s) => s.type == typeof(RestoreStep) || s.type == typeof(ApplyStep));
                    if (stage.type == typeof(EarlyUpdate))
                    {
                        // At the front, so every other EarlyUpdate step reads the game's own
                        // values rather than the rebalanced ones.
                        list.Insert(0, new PlayerLoopSystem { type = typeof(RestoreStep), updateDelegate = Restore });
                        gotRestore = true;
                    }
                    else if (stage.type == typeof(PostLateUpdate))
                    {
                        int audio = list.FindIndex((PlayerLoopSystem s) => s.type == typeof(PostLateUpdate.UpdateAudio));
                        if (audio < 0)
                        {
                            // No audio update found; append at the end.
                            audio = list.Count;
                        }
                        // Inserting at the audio update's index pushes that update one place
                        // later, so it mixes with this frame's rebalanced values.
                        list.Insert(audio, new PlayerLoopSystem { type = typeof(ApplyStep), updateDelegate = BeforeMix });
                        gotApply = true;
                    }
                    stage.subSystemList = list.ToArray();
                    // PlayerLoopSystem is a struct, so the edited copy has to be written back into
                    // the array.
                    loop.subSystemList[i] = stage;
                }
                // The loop is only replaced when both steps were placed. With just one of them,
                // rebalanced values would never be undone, or undone without being set.
                if (gotRestore && gotApply)
                {
                    PlayerLoop.SetPlayerLoop(loop);
                    // Counts as a run of the apply step, so the watchdog does not reinstall again
                    // before the first BeforeMix has had a chance to run.
                    _lastApplyFrame = Time.frameCount;
                }
                else if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Two-player sound could not hook the frame loop; sound stays on player 1.");
                }
            }
            catch (Exception e)
            {
                // Not fatal; sound stays on player 1.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Two-player sound unavailable: " + e.Message);
                }
            }
        }

        // ---- PER-FRAME MIX ----------------------------------------------------
        sealed class Entry
        {
            public AudioSource src;
            public Transform tf;
            public AnimationCurve rolloff;
            public AnimationCurve blendCurve;
            public bool applied;
            public float baseVol;
            public float baseBlend;
            public float basePan;
            // What the values were set to, so an overwrite by the game or another mod
            // is visible in the Status counter.
            public float setVol;
            public float setBlend;
            public float setPan;
            public bool seen;
        }

        /// <summary>
        /// Both hold the same entries; the dictionary is keyed by instance ID.
        /// </summary>
        static readonly List<Entry> _entries = new List<Entry>();
        static readonly Dictionary<int, Entry> _byId = new Dictionary<int, Entry>();
        static Transform _ear1;
        static bool _warned;
        static int _adjusted, _playing3d, _overwritten;
        static int _custom, _linear, _log, _curved;

        // Source P2 hears most since the last Status call, for the debug log.
        static float _bestScore;
        static string _loudest = "none";
        static float _nextScan;

        static bool On => Plugin.P2Sound.Value && SplitManager.Active && SplitManager.P2Cam != null;

        // Restores the values the sources had before the rebalance.
        static void Restore()
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                if (!e.applied)
                {
                    continue;
                }
                // Cleared before the null check, so a destroyed source is not retried.
                e.applied = false;
                if (e.src == null)
                {
                    continue;
                }
                try
                {
                    // A value is only put back if it still equals what was set; anything else
                    // wrote to it in between.
                    if (e.src.volume == e.setVol)
                    {
                        e.src.volume = e.baseVol;
                    }
                    else
                    {
                        _overwritten++;
                    }
                    if (e.src.spatialBlend == e.setBlend)
                    {
                        // A curved source gets its custom spatial blend curve back
                        // rather than a scalar.
                        if (e.blendCurve != null)
                        {
                            e.src.SetCustomCurve(AudioSourceCurveType.SpatialBlend, e.blendCurve);
                        }
                        else
                        {
                            e.src.spatialBlend = e.baseBlend;
                        }
                    }
                    if (e.src.panStereo == e.setPan)
                    {
                        e.src.panStereo = e.basePan;
                    }
                }
                catch
                {
                    // A source destroyed mid-frame; it is dropped on the next scan.
                }
            }
        }

        // Runs just before the audio update: undoes last frame's values, then
        // rebalances for this frame.
        static void BeforeMix()
        {
            _lastApplyFrame = Time.frameCount;
            try
            {
                if (Plugin.DebugMute.Value)
                {
                    // Set every frame and never put back here.
                    AudioListener.volume = 0f;
                }
                // Restores before the On check, so turning the feature off never clears entries
                // that still hold rebalanced values.
                Restore();
                if (!On)
                {
                    if (_entries.Count > 0)
                    {
                        _entries.Clear();
                        _byId.Clear();
                    }
                    return;
                }
                Mix();
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Two-player sound: " + e);
                }
            }
        }

        static void Mix()
        {
            // P1's ear is the scene's AudioListener, falling back to the main camera.
            if (_ear1 == null)
            {
                // Found once and cached; it is only looked up again after the object is destroyed.
                AudioListener l = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
                if (l != null)
                {
                    _ear1 = l.transform;
                }
                else if (MainCamera.instance != null)
                {
                    _ear1 = MainCamera.instance.transform;
                }
                else
                {
                    return;
                }
            }
            // P2's ear is its camera transform.
            Transform ear2 = SplitManager.P2Cam.transform;
            if (Time.unscaledTime >= _nextScan)
            {
                // Unscaled time, so the scan keeps running while the game's time scale is 0.
                _nextScan = Time.unscaledTime + 0.3f;
                Scan();
            }

            int adjusted = 0, playing = 0;
            // Starts from the stored best, so a source only replaces it by beating every frame
            // since the last Status call.
            float bestScore = _bestScore;
            string bestName = "none";
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry e = _entries[i];
                AudioSource s = e.src;
                if (s == null || !s.isActiveAndEnabled || s.mute || !s.isPlaying)
                {
                    continue;
                }
                // A curved source's scalar blend says nothing about its real blend, so 1 lets it
                // pass the cutoff. The curve is evaluated below.
                float blend = e.blendCurve == null ? s.spatialBlend : 1f;
                if (blend <= 0.01f)
                {
                    continue;
                }
                playing++;
                Vector3 pos = e.tf.position;
                // Loudness is predicted from the source's rolloff, not sampled.
                float gain1 = Loudness(e, Vector3.Distance(_ear1.position, pos));
                float gain2 = Loudness(e, Vector3.Distance(ear2.position, pos));
                if (e.blendCurve != null)
                {
                    // The curve is read at P1's distance over maxDistance. For example, 10 units
                    // with maxDistance 40 reads the curve at 0.25.
                    blend = Mathf.Clamp01(e.blendCurve.Evaluate(Vector3.Distance(_ear1.position, pos) / Mathf.Max(s.maxDistance, 0.01f)));
                }

                float total = gain1 + gain2;
                // Both listeners out of range; this also keeps the division below from being by
                // zero.
                if (total < 0.0001f)
                {
                    continue;
                }
                // For example, gain1 = 0.3 and gain2 = 0.1 give frac2 = 0.25. InverseLerp gives 0.5, and
                // SmoothStep gives k = 0.5.
                float frac2 = gain2 / total;
                // Separation fades in as P2's share of the total loudness goes from
                // 10% to 40%.
                float k = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.4f, frac2));
                if (k <= 0f)
                {
                    continue;
                }

                // Loudness-weighted mix of both ears' sides, scaled by the 3D blend.
                float pan = (gain1 * Side(_ear1, pos) + gain2 * Side(ear2, pos)) / total * blend;

                // Gain follows the louder listener, relative to the falloff P1 still
                // gets from the remaining 3D blend.
                float gain = Mathf.Lerp(1f, Mathf.Max(gain1, gain2), blend);
                // The part of the 3D blend left to Unity. At k = 1 the source becomes fully 2D and
                // only the pan and gain set here apply.
                float unityBlend = blend * (1f - k);
                float gainFalloff = Mathf.Lerp(1f, gain1, unityBlend);
                // The bases are read again each frame after Restore, so changes the game makes
                // between frames become the new base.
                e.baseVol = s.volume;
                // Stores the blend used in the mix, not the scalar property. A curved source gets
                // its curve back in Restore instead.
                e.baseBlend = blend;
                e.basePan = s.panStereo;
                // Divides out the falloff Unity still applies for P1, and never raises the volume
                // above its base. For example, with blend 1, k 0.5, gain1 0.2 and gain2 0.6, gain is 0.6
                // and gainFalloff is 0.6, so the volume is unchanged.
                s.volume = e.baseVol * Mathf.Clamp01(gain / Mathf.Max(gainFalloff, 0.0001f));
                s.spatialBlend = unityBlend;
                // The pan is added to the source's own pan and kept in -1..1.
                s.panStereo = Mathf.Clamp(e.basePan + pan * k, -1f, 1f);
                e.setVol = s.volume;
                e.setBlend = s.spatialBlend;
                e.setPan = s.panStereo;
                e.applied = true;
                adjusted++;
                // Debug: remember the source P2 hears most, for Status.
                if (Plugin.DebugFakeGamepad.Value && k * gain2 * e.baseVol > bestScore)
                {
                    bestScore = k * gain2 * e.baseVol;
                    bestName = s.name + (s.clip != null ? "/" + s.clip.name : "") +
                        " g1=" + gain1.ToString("0.00") + " g2=" + gain2.ToString("0.00") +
                        " vol=" + e.baseVol.ToString("0.00") + ">" + e.setVol.ToString("0.00") +
                        " pan=" + e.setPan.ToString("0.00") + " k=" + k.ToString("0.00");
                }
            }
            _adjusted = adjusted;
            _playing3d = playing;
            if (bestScore > _bestScore)
            {
                _bestScore = bestScore;
                _loudest = bestName;
            }
        }

        // Tracks new AudioSources and drops vanished ones; run every 0.3 s from Mix.
        static void Scan()
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                _entries[i].seen = false;
            }
            AudioSource[] all = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                AudioSource a = all[i];
                int id = a.GetInstanceID();
                if (_byId.TryGetValue(id, out Entry e))
                {
                    e.seen = true;
                    continue;
                }
                e = new Entry { src = a, tf = a.transform, seen = true };
                if (a.rolloffMode == AudioRolloffMode.Custom)
                {
                    try
                    {
                        e.rolloff = a.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    AnimationCurve c = a.GetCustomCurve(AudioSourceCurveType.SpatialBlend);
                    // A curve with fewer than two keys is left to the scalar spatialBlend.
                    if (c != null && c.length > 1)
                    {
                        e.blendCurve = c;
                        // These counters count entries as they are added, so a source that is
                        // dropped and found again is counted twice.
                        _curved++;
                    }
                }
                catch
                {
                }
                if (a.rolloffMode == AudioRolloffMode.Custom)
                {
                    _custom++;
                }
                else if (a.rolloffMode == AudioRolloffMode.Linear)
                {
                    _linear++;
                }
                else
                {
                    _log++;
                }
                _byId[id] = e;
                _entries.Add(e);
            }
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry e = _entries[i];
                // Entries that still hold rebalanced values are kept until Restore has undone
                // them.
                if (!e.seen && !e.applied)
                {
                    // A destroyed source removes key 0 here and leaves its own key behind. The
                    // count check below then rebuilds the map.
                    _byId.Remove(e.src != null ? e.src.GetInstanceID() : 0);
                    _entries.RemoveAt(i);
                }
            }
            // _entries and _byId must hold the same entries; when the counts differ, the map is
            // rebuilt from the list and null sources are dropped.
            if (_entries.Count != _byId.Count)
            {
                _byId.Clear();
                for (int i = _entries.Count - 1; i >= 0; i--)
                {
                    Entry e = _entries[i];
                    if (e.src == null)
                    {
                        _entries.RemoveAt(i);
                        continue;
                    }
                    _byId[e.src.GetInstanceID()] = e;
                }
            }
        }

        // Predicted gain at a given distance from one listener, for all three rolloff
        // modes Unity ships.
        static float Loudness(Entry e, float d)
        {
            AudioSource s = e.src;
            float max = Mathf.Max(s.maxDistance, 0.01f);
            float min = Mathf.Clamp(s.minDistance, 0.001f, max);
            switch (s.rolloffMode)
            {
                case AudioRolloffMode.Linear:
                    // For example, min 1, max 11 and d 6 give 0.5. A range under 0.001 becomes
                    // on/off at max.
                    return max - min < 0.001f ? (d <= max ? 1f : 0f) : Mathf.Clamp01(1f - (d - min) / (max - min));
                case AudioRolloffMode.Custom:
                    // The curve is read at d over max. Without a curve, falloff is linear from the
                    // source out to max.
                    return e.rolloff == null ? Mathf.Clamp01(1f - d / max) : Mathf.Clamp01(e.rolloff.Evaluate(d / max));
                default:
                    // For example, min 2 and d 8 give 0.25. Beyond max the value stays at min/max
                    // and does not reach zero.
                    return d <= min ? 1f : min / Mathf.Min(d, max);
            }
        }

        // Which side of the ear this position is on, from -1 (left) to 1 (right),
        // fading to 0 within half a unit of the ear.
        static float Side(Transform ear, Vector3 pos)
        {
            Vector3 local = ear.InverseTransformPoint(pos);
            float m = local.magnitude;
            // Too close to take a direction; this also keeps the division below from being by a
            // near-zero length.
            if (m < 0.05f)
            {
                return 0f;
            }
            // For example, 0.25 units from the ear gives half the full side value.
            return (local.x / m) * Mathf.Clamp01(m / 0.5f);
        }

        // P1's camera, also while the split context has swapped the singleton.
        static MainCamera P1Camera() => SplitContext.Active ? SplitContext.SavedCamera : MainCamera.instance;

        static void PlayPrefix(Vector3 position, out MainCamera __state)
        {
            __state = null;
            if (!On)
            {
                return;
            }
            MainCamera p1 = MainCamera.instance;
            // May differ from MainCamera.instance while SplitContext has swapped the singleton.
            // __state keeps whatever instance was actually set.
            MainCamera p1real = P1Camera();
            MainCamera p2 = SplitManager.P2MainCamera;
            if (p1 == null || p1real == null || p2 == null)
            {
                return;
            }
            // A tie goes to P1.
            MainCamera nearer = (p2.transform.position - position).sqrMagnitude < (p1real.transform.position - position).sqrMagnitude ? p2 : p1real;
            // The singleton already points at the nearer camera; __state stays null and the
            // finalizer does nothing.
            if (nearer == p1)
            {
                return;
            }
            __state = p1;
            MainCamera.instance = nearer;
        }

        static Exception PlayFinalizer(MainCamera __state, Exception __exception)
        {
            if (__state != null)
            {
                // Finalizers also run when PlaySFX throws, so the singleton is put back either
                // way.
                MainCamera.instance = __state;
            }
            // Unchanged: finalizers can rethrow or suppress. This one only restores.
            return __exception;
        }


        // Replaces EnvironmentLoopHelper.Update while split-screen sound is on: the
        // loops play while the nearer of the two cameras is within their max distance
        // and pause beyond it.
        static bool LoopPrefix(EnvironmentLoopHelper __instance)
        {
            if (!On || __instance.loops == null)
            {
                // True lets the game's own Update run.
                return true;
            }
            MainCamera p1 = P1Camera();
            if (p1 == null)
            {
                return true;
            }
            Vector3 at = __instance.transform.position;
            // One distance, measured from the helper's transform, is used for all of its loops.
            float d = Mathf.Min(Vector3.Distance(p1.transform.position, at), Vector3.Distance(SplitManager.P2Cam.transform.position, at));
            foreach (AudioSource src in __instance.loops)
            {
                if (src == null)
                {
                    continue;
                }
                if (src.isPlaying)
                {
                    // Beyond maxDistance the source is inaudible anyway.
                    if (d > src.maxDistance)
                    {
                        // Pause rather than Stop, so a loop resumes from where it was.
                        src.Pause();
                    }
                }
                else if (d < src.maxDistance)
                {
                    src.Play();
                }
            }
            // False skips the game's own Update.
            return false;
        }

        public static string Status()
        {
            // Reading the status resets the loudest source, so each call reports only what
            // happened since the previous call.
            string s = _loudest;
            _loudest = "none";
            _bestScore = 0f;
            // "hooked" means the apply step ran within the last 2 frames. "overwritten" is a
            // running total and is never reset.
            return "audio{tracked=" + _entries.Count + " playing3d=" + _playing3d + " adjusted=" + _adjusted +
                " overwritten=" + _overwritten + " rolloff(log/lin/custom)=" + _log + "/" + _linear + "/" + _custom +
                " blendCurves=" + _curved +
                " hooked=" + (Time.frameCount - _lastApplyFrame <= 2) +
                " listenerVol=" + AudioListener.volume.ToString("0.00") +
                " ear1=" + (_ear1 != null ? _ear1.name : "none") + " top=[" + s + "]}";
        }
    }
}
