/*
 * Gives Player 2 weather measured at their own position in PEAK, by moving per-scene weather state
 * around Player 2's camera render. Tick runs once per frame. It rescans the scene every two
 * seconds, clones any new storm or fog particles into a Copy, moves and plays those copies, and
 * caches blend, wind, safe-zone, dispel and cutout values. BeginCamera must be paired with
 * EndCamera. BeginCamera saves the listed shader globals, the sun, moon, lava and fog transform,
 * writes Player 2's values and swaps which renderers draw. EndCamera, through Restore, writes
 * every saved value back. Reset undoes all of this when there is no Player 2 viewer.
 */
#nullable disable
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Peak;
using UnityEngine;

namespace PeakSplitScreen;

// Player 2's weather. PEAK's fog, windchill storms and rain/snow are one-per-scene globals that
// describe player 1's surroundings. So, briefly:
//   * every weather source gets a particle copy of its own that follows Player 2, drawn only by
//     Player 2's camera while the originals are hidden from it;
//   * while Player 2's camera renders, the weather's shader globals are swapped for values measured
//     at Player 2's position, and restored the instant it is done.
internal static class P2Fog
{
    /// <summary>
    /// Shader property IDs are looked up once, so the per-camera code only passes integers to the
    /// Shader global setters.
    /// </summary>
    private static readonly int WeatherBlend = Shader.PropertyToID("_WeatherBlend");
    private static readonly int WindTexture = Shader.PropertyToID("_WindTexture");
    private static readonly int WindTint = Shader.PropertyToID("WindTint");
    private static readonly int WindSky = Shader.PropertyToID("WindSkyBrightnessValue");
    private static readonly int WindTexInfluence = Shader.PropertyToID("WindTextureInfluence");
    private static readonly int WindFogDensity = Shader.PropertyToID("WindFogDensity");
    private static readonly int WindFogTexDensity = Shader.PropertyToID("WindFogTextureDensity");
    private static readonly int WindMix = Shader.PropertyToID("WindMixInfluence");
    private static readonly int WindSpeed = Shader.PropertyToID("WindSpeed");
    private static readonly int WindAxis = Shader.PropertyToID("WindRotationAxis");
    private static readonly int WindAngle = Shader.PropertyToID("WindRotationAngle");
    private static readonly int WindScale = Shader.PropertyToID("WindSphereScale");
    private static readonly int GlobalWind = Shader.PropertyToID("GlobalWind");
    private static readonly int SafeZone = Shader.PropertyToID("FogSafeZone");
    private static readonly int SafeZonePos = Shader.PropertyToID("SafeZonePosition");
    private static readonly int GloomVis = Shader.PropertyToID("GloomVisibiltyOffset");
    private static readonly int CloseMod = Shader.PropertyToID("CloseDistanceMod");
    private static readonly int PlayerPos = Shader.PropertyToID("PlayerPos");
    private static readonly int FogHeight = Shader.PropertyToID("FogHeight");
    private static readonly int Alpha = Shader.PropertyToID("_Alpha");
    private static readonly int LavaHeight = Shader.PropertyToID("LavaHeight");
    private static readonly int CutAmount = Shader.PropertyToID("FogCutoutAmount");
    private static readonly int CutMin = Shader.PropertyToID("FogCutoutMin");
    private static readonly int CutMax = Shader.PropertyToID("FogCutoutMax");
    private static readonly int CutPos = Shader.PropertyToID("FogCutoutPosition");

    /// <summary>
    /// Every global float that BeginCamera or ApplyLava may overwrite is listed here, so Restore
    /// can write each one back from SavedFloats by the same index. LavaHeight is included for that
    /// reason.
    /// </summary>
    private static readonly int[] Floats =
        { WeatherBlend, WindSky, WindTexInfluence, WindFogDensity, WindFogTexDensity, WindMix, WindAngle,
          WindScale, GlobalWind, SafeZone, GloomVis, CloseMod, LavaHeight, CutAmount, CutMin, CutMax };

    /// <summary>
    /// The vector globals saved and restored in the same way. WindTexture is a texture, so it is
    /// kept apart in _savedTexture.
    /// </summary>
    private static readonly int[] Vectors =
        { WindTint, WindSpeed, WindAxis, SafeZonePos, PlayerPos, CutPos };

    /// <summary>
    /// These arrays are parallel to Floats and Vectors, are filled at the start of each
    /// BeginCamera, and are read back in Restore.
    /// </summary>
    private static readonly float[] SavedFloats = new float[Floats.Length];
    private static readonly Vector4[] SavedVectors = new Vector4[Vectors.Length];

    /// <summary>
    /// Holds the per-source state of one weather copy: the clones that follow Player 2 and the
    /// original renderers they stand in for.
    /// </summary>
    private sealed class Copy
    {
        /// <summary>
        /// Holds the StormVisual or Fog that was cloned. Has matches on it by reference, and Tick
        /// drops the copy once it is destroyed.
        /// </summary>
        public UnityEngine.Object source;

        /// <summary>
        /// Parent of all clones. Moving it moves the whole copy, and destroying it in Drop removes
        /// them.
        /// </summary>
        public GameObject holder;
        /// <summary>
        /// Lists every particle system in the clones, children included, so Play can start or stop
        /// each one.
        /// </summary>
        public ParticleSystem[] parts = new ParticleSystem[0];
        /// <summary>
        /// Lists the clone renderers. They are forced off except between BeginCamera and Restore,
        /// so only Player 2's camera draws them.
        /// </summary>
        public Renderer[] mine = new Renderer[0];
        /// <summary>
        /// Lists the original renderers, which are hidden only while Player 2's camera renders.
        /// </summary>
        public Renderer[] theirs = new Renderer[0];
        /// <summary>
        /// Records each original renderer's own forceRenderingOff from just before hiding, so
        /// Restore returns it to that value rather than to false.
        /// </summary>
        public bool[] theirsOff = new bool[0];
        /// <summary>
        /// The cloned storm quad, or null for fog copies.
        /// </summary>
        public Renderer quad;
        /// <summary>
        /// The instanced material taken from the cloned quad in Make. Its _Alpha follows
        /// windFactor, and Drop destroys it.
        /// </summary>
        public Material quadMat;

        // 0..1 how strongly the storm is over Player 2, easing in and out.
        public float windFactor;

        // The zone's wind intensity as Player 2 feels it.
        public float windIntensity;
        /// <summary>
        /// Records the last state passed to Play, so particles are only started or stopped on a
        /// change.
        /// </summary>
        public bool playing;
    }

    /// <summary>
    /// Contains at most one entry per source, because Scan checks Has before adding.
    /// </summary>
    private static readonly List<Copy> Copies = new();
    private static StormVisual[] _storms = new StormVisual[0];
    private static DispelFogField[] _dispels = new DispelFogField[0];
    private static Fog _fog;
    private static PlayerShaderParams _playerParams;
    private static UnityEngine.Texture _savedTexture;
    /// <summary>
    /// Holds the unscaled time of the next scene scan. A value of zero makes the first Tick after
    /// Reset scan at once.
    /// </summary>
    private static float _nextScan;

    // Everything below is measured for Player 2 once per frame, so `Tick` does it and `BeginCamera`
    // just sets it, once per Player 2's camera.
    private static float _blend;
    /// <summary>
    /// Wind intensity for the GlobalWind shader global. It is written only by storms that use the
    /// windchill zone's intensity.
    /// </summary>
    private static float _wind;
    private static FogConfig _fogConfig;
    /// <summary>
    /// Eases toward 1 away from any safe zone and toward 0 inside one. The shader receives 1 minus
    /// this value.
    /// </summary>
    private static float _safeBlend = 1f;
    private static float _visOffset;
    private static Vector3 _safePos;
    private static bool _hasSafePos;
    /// <summary>
    /// Multiplier for close fog. It is 1 with no dispel field nearby and up to 5 at a field's inner
    /// radius.
    /// </summary>
    private static float _closeFog = 1f;
    private static float _rainFactor;
    private static float _snowFactor;
    private static LavaPost _lava;
    private static FogCutoutHandler _cutout;
    /// <summary>
    /// Index into the cutout handler's zones. It only increases here, and Reset sets it back to 0.
    /// </summary>
    private static int _cutIdx;
    private static float _cutAmount;
    /// <summary>
    /// Is true once Tick has seen a viewer. BeginCamera does nothing until then, and Tick calls
    /// Reset when the viewer goes away.
    /// </summary>
    private static bool _ready;
    private static bool _gloom;

    // ---------------------------------------------------------------- measure

    private static Character Viewer()
    {
        // Returns a Player 2 character only when split screen is active and SplitManager.P2Spec is
        // null; otherwise it returns null, so Tick resets and BeginCamera skips.
        if (!SplitManager.Active) return null;
        Character p2 = SplitManager.P2Character;
        return p2 != null && SplitManager.P2Spec == null ? p2 : null;
    }

    /// <summary>
    /// Measures all of Player 2's weather values for the frame and updates the copies. Scaled
    /// deltaTime drives the easing, and unscaled time sets the rescan interval.
    /// </summary>
    public static void Tick()
    {
        Character viewer = Viewer();
        if (viewer == null)
        {
            // Reset runs only on the first frame without a viewer, since it sets _ready to false.
            if (_ready) Reset();
            return;
        }
        _ready = true;

        if (Time.unscaledTime >= _nextScan)
        {
            // A full scene search runs at most every two seconds. Copies made between scans depend
            // on sources found by the last one.
            _nextScan = Time.unscaledTime + 2f;
            Scan();
        }

        Vector3 pos = viewer.Center;
        float dt = Time.deltaTime;
        StormVisual active = null;
        float rain = 0f, snow = 0f;

        // Ticked once per frame at the real rate, never once per camera.
        for (int i = Copies.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards because Drop removes entries while iterating.
            Copy c = Copies[i];
            if (c.source == null || c.holder == null) { Drop(i); continue; }

            StormVisual sv = c.source as StormVisual;
            if (sv != null)
            {
                // If several storms are strong at Player 2's position, the last one reached in
                // this loop becomes the active storm.
                if (TickStorm(c, sv, pos, dt)) active = sv;
                // Snow and rain storms each contribute their strongest windFactor, which ApplySky
                // later uses to dim the sun.
                if (sv.stormType == StormVisual.StormType.Snow) snow = Mathf.Max(snow, c.windFactor);
                else rain = Mathf.Max(rain, c.windFactor);
            }
            else
            {
                TickFog(c, (Fog)c.source, pos);
            }
        }

        // The storm Player 2 stands in decides the weather blend, from its own fog config.
        if (active != null && active.fogConfig != null)
        {
            FogConfig cfg = active.fogConfig;
            _fogConfig = cfg;
            // With zone intensity the blend jumps straight to the zone's value. Otherwise it moves
            // 0.3 per second, so going from 0 to a maxVal of 1 takes about 3.3 seconds.
            _blend = cfg.useWindChillZoneIntensity && cfg.zone != null
                ? cfg.zone.windIntensity
                : Mathf.MoveTowards(_blend, cfg.maxVal, dt * 0.3f);
        }
        else
        {
            // With no active storm the blend falls back to 0 at the same rate of 0.3 per second.
            _blend = Mathf.MoveTowards(_blend, 0f, dt * 0.3f);
        }
        _rainFactor = rain;
        _snowFactor = snow;

        // `FogCutoutHandler`: the cutout zone Player 2 is in, faded in at the handler's own rate.
        FogCutoutZone zone = CutZone(pos);
        // The fade step scales with the target, so each zone reaches its amount in about fadeTime
        // seconds. For example, amount 0.8 with fadeTime 2 moves 0.4 per second. Outside any zone
        // the amount holds its last value.
        if (zone != null)
            _cutAmount = Mathf.MoveTowards(_cutAmount, zone.amount, dt * Mathf.Max(0.01f, zone.amount) /
                                                                     Mathf.Max(0.05f, _cutout.fadeTime));

        // `GloomSafeZone`: the nearest safe zone clears the gloom, and lit ones nearby brighten it.
        _gloom = FogSafeZoneManager.instance != null && FogSafeZoneManager.instance.isActiveAndEnabled;
        // No safe zone nearby counts as fully outside one.
        float p = 1f;
        // p is 0 within visualRadius and 1 at visualRadius plus falloff. For example, radius 10,
        // falloff 5 and distance 12.5 give 0.5.
        if (GloomSafeZone.TryGetClosestSafeZone(pos, out GloomSafeZone safeZone, out float d, false))
        {
            p = Mathf.Clamp01((d - safeZone.visualRadius) / safeZone.falloff);
            // The last found safe-zone position is kept, even after no zone is found.
            _safePos = safeZone.transform.position;
            _hasSafePos = true;
        }
        // Lerping by dt closes roughly that fraction of the gap each frame, which smooths the
        // change.
        _safeBlend = Mathf.Lerp(_safeBlend, p, dt);

        float brightness = 0f;
        // Each lit zone adds 1 within 4 m, fading linearly to 0 at 12 m, so a zone 8 m away adds
        // 0.5. The sum is clamped to 1 and then scaled to at most 4.5.
        foreach (GloomSafeZone gloomSafeZone in GloomSafeZone.ALL_GLOOM_SAFE_ZONES)
        {
            if (gloomSafeZone != null && gloomSafeZone.isLit)
                brightness += Mathf.Lerp(1f, 0f, Mathf.InverseLerp(4f, 12f, Vector3.Distance(gloomSafeZone.transform.position, pos)));
        }
        _visOffset = Mathf.Lerp(_visOffset, Mathf.Clamp01(brightness) * 4.5f, dt * 4f);

        // `DispelFogField`s push the close fog back around Player 2.
        float dispell = 0f;
        // The strongest field wins. InverseLerp from outer to inner radius gives 0 at the outer
        // edge and 1 at or inside the inner radius.
        for (int i = 0; i < _dispels.Length; i++)
        {
            DispelFogField field = _dispels[i];
            if (field == null || !field.isActiveAndEnabled) continue;
            float dist = Vector3.Distance(pos, field.transform.position);
            if (dist <= field.outerRadius)
                dispell = Mathf.Max(dispell, Mathf.InverseLerp(field.outerRadius, field.innerRadius, dist));
        }
        // The target runs from 1 with no field to 5 with a full dispel.
        _closeFog = Mathf.Lerp(_closeFog, Mathf.Lerp(1f, 5f, dispell), dt);
    }

    /// <summary>
    /// Updates one storm copy for Player 2's position and returns whether Player 2 is inside the
    /// zone's bounds while its wind is active.
    /// </summary>
    private static bool TickStorm(Copy c, StormVisual sv, Vector3 pos, float dt)
    {
        WindChillZone zone = sv.zone;
        // A disabled storm, or one with no zone, stops its copy, clears its factor and hides its
        // quad.
        if (zone == null || !sv.isActiveAndEnabled)
        {
            Play(c, false);
            c.windFactor = 0f;
            if (c.quad != null) c.quad.enabled = false;
            return false;
        }

        // Bounds are tested at Player 2's center. Player 1's position plays no part in this.
        bool inside = zone.windZoneBounds.Contains(pos);
        bool strong = inside && zone.windActive;

        if (strong)
        {
            if (sv.useWindChillZoneIntensity)
            {
                // Mirrors `StormVisual.UpdateWindChillInfluence`, but at Player 2's position.
                c.windIntensity = Mathf.Clamp01(zone.windIntensity * sv.windchillZoneMult);
                // The factor eases toward the intensity at half the frame step, so it rises more
                // slowly than it falls outside.
                c.windFactor = Mathf.Lerp(c.windFactor, c.windIntensity, dt / 2f);
                if (zone.windIntensity > 0.1f) Play(c, true);
                _wind = c.windIntensity;
            }
            else
            {
                Play(c, true);
                // Without zone intensity, the target grows by 0.2 per second the wind has been
                // active, so it reaches full after 5 seconds.
                c.windFactor = Mathf.Lerp(c.windFactor, Mathf.Clamp01(zone.hasBeenActiveFor * 0.2f), dt);
            }
        }
        else
        {
            // A zone-intensity storm whose zone still blows at 0.1 or more keeps its particles
            // playing even while Player 2 is outside the bounds.
            if ((!sv.useWindChillZoneIntensity) || zone.windIntensity < 0.1f) Play(c, false);
            c.windIntensity = Mathf.Lerp(c.windIntensity, 0f, dt);
            if (sv.useWindChillZoneIntensity) _wind = c.windIntensity;
            c.windFactor = Mathf.Lerp(c.windFactor, 0f, dt);
        }

        // The copy follows Player 2 only while inside, and faces along the wind. A zero direction
        // would give no valid look rotation, so position alone is set then.
        if (inside)
        {
            Transform holder = c.holder.transform;
            if (zone.currentWindDirection != Vector3.zero)
                holder.SetPositionAndRotation(pos, Quaternion.LookRotation(zone.currentWindDirection));
            else
                holder.position = pos;
        }

        if (c.quad != null)
        {
            c.quad.enabled = inside;
            // The quad's opacity follows the eased wind factor. It is set on the instanced
            // material, so the original quad is left unchanged.
            if (inside && c.quadMat != null) c.quadMat.SetFloat(Alpha, c.windFactor);
        }
        return strong;
    }

    /// <summary>
    /// The fog copy always sits at Player 2 and plays only while Player 2 is below the fog's
    /// height.
    /// </summary>
    private static void TickFog(Copy c, Fog fog, Vector3 pos)
    {
        if (!fog.isActiveAndEnabled)
        {
            Play(c, false);
            return;
        }
        c.holder.transform.position = pos;
        Play(c, pos.y < fog.fogHeight);
    }

    /// <summary>
    /// The true argument to Play and Stop also covers child systems. Those children are listed in
    /// parts as well, so both paths reach them.
    /// </summary>
    private static void Play(Copy c, bool on)
    {
        if (c.playing == on) return;
        c.playing = on;
        for (int i = 0; i < c.parts.Length; i++)
        {
            if (c.parts[i] == null) continue;
            if (on) c.parts[i].Play(true);
            else c.parts[i].Stop(true);
        }
    }

    // The handler's cutout zones are ordered along z; move on to the next once past the transition.
    private static FogCutoutZone CutZone(Vector3 pos)
    {
        // Returns null when there is no active handler or it has no zones. Tick then leaves
        // _cutAmount as it is, and BeginCamera skips the cutout globals.
        if (_cutout == null || !_cutout.isActiveAndEnabled) return null;
        FogCutoutZone[] zones = _cutout.cutoutZones;
        if (zones == null || zones.Length == 0) return null;
        // Clamps the stored index if the handler's zone array has become shorter.
        if (_cutIdx >= zones.Length) _cutIdx = zones.Length - 1;
        // Advances while Player 2 is past the current zone's z plus its transitionPoint. The walk
        // stops at the last zone or at a null neighbour.
        while (_cutIdx + 1 < zones.Length && zones[_cutIdx] != null && zones[_cutIdx + 1] != null &&
               pos.z > zones[_cutIdx].transform.position.z + zones[_cutIdx].transitionPoint)
            _cutIdx++;
        return zones[_cutIdx];
    }

    // ---------------------------------------------------------------- scene

    private static void Scan()
    {
        // Scene references are refreshed on every scan, but copies are only added for sources
        // without one. Copies of destroyed sources are removed in Tick.
        _storms = UnityEngine.Object.FindObjectsByType<StormVisual>(FindObjectsSortMode.None);
        _dispels = UnityEngine.Object.FindObjectsByType<DispelFogField>(FindObjectsSortMode.None);
        _fog = UnityEngine.Object.FindAnyObjectByType<Fog>();
        _playerParams = UnityEngine.Object.FindAnyObjectByType<PlayerShaderParams>();
        _lava = UnityEngine.Object.FindAnyObjectByType<LavaPost>();
        _cutout = UnityEngine.Object.FindAnyObjectByType<FogCutoutHandler>();

        for (int i = 0; i < _storms.Length; i++)
        {
            StormVisual sv = _storms[i];
            // Storms without a zone get no copy. They are looked at again on the next scan.
            if (sv == null || sv.zone == null || Has(sv)) continue;
            try
            {
                Copies.Add(Make(sv, sv.transform, sv.part, sv.quadRend));
            }
            catch (Exception e)
            {
                // On failure a placeholder with an empty holder is stored, so Has stops retrying
                // this source every scan. Tick then runs it with no particles or quad.
                Plugin.Log.LogError("P2 weather copy of " + sv.name + ": " + e);
                Copies.Add(new Copy { source = sv, holder = new GameObject("P2 weather (failed)") });
            }
        }

        if (_fog != null && _fog.fogParticles != null && !Has(_fog))
        {
            try
            {
                // Fog has no quad, and its single particle system is both the anchor and the only
                // part.
                Copies.Add(Make(_fog, _fog.fogParticles.transform,
                    new[] { _fog.fogParticles }, null));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("P2 fog copy: " + e);
                Copies.Add(new Copy { source = _fog, holder = new GameObject("P2 fog (failed)") });
            }
        }
    }

    /// <summary>
    /// Compares by reference.
    /// </summary>
    private static bool Has(UnityEngine.Object source)
    {
        for (int i = 0; i < Copies.Count; i++)
            if (ReferenceEquals(Copies[i].source, source)) return true;
        return false;
    }

    // Only the topmost of nested particle systems is cloned; the clones carry the children along.
    // Every particle system and renderer in the clone, parent and child alike, starts switched off.
    private static Copy Make(UnityEngine.Object source, Transform anchor, ParticleSystem[] parts, MeshRenderer quad)
    {
        // The holder stays inactive while clones are built. Everything under it therefore stays
        // inactive in the hierarchy until scripts are removed and playOnAwake is cleared, so
        // nothing starts on its own.
        var c = new Copy { source = source, holder = new GameObject("P2 copy of " + source.name) };
        c.holder.SetActive(false);
        c.holder.transform.SetPositionAndRotation(anchor.position, anchor.rotation);

        var theirs = new List<Renderer>();
        var clones = new List<GameObject>();
        if (parts != null)
        {
            foreach (ParticleSystem ps in parts)
            {
                if (ps == null) continue;
                bool nested = false;
                foreach (ParticleSystem other in parts)
                    if (other != null && other != ps && ps.transform.IsChildOf(other.transform)) nested = true;
                if (nested) continue;

                // Includes inactive renderers, so every original renderer the clone stands in for
                // is hidden during Player 2's render.
                theirs.AddRange(ps.GetComponentsInChildren<Renderer>(true));
                clones.Add(Clone(ps.gameObject, c.holder.transform));
            }
        }
        if (quad != null)
        {
            theirs.Add(quad);
            GameObject q = Clone(quad.gameObject, c.holder.transform);
            clones.Add(q);
            c.quad = q.GetComponent<Renderer>();
        }

        var mine = new List<Renderer>();
        var all = new List<ParticleSystem>();
        foreach (GameObject o in clones)
        {
            mine.AddRange(o.GetComponentsInChildren<Renderer>(true));
            all.AddRange(o.GetComponentsInChildren<ParticleSystem>(true));
        }
        // Clearing playOnAwake keeps activation from starting particles. Only Play, driven from
        // Tick, starts them.
        foreach (ParticleSystem ps in all)
        {
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
        }
        // Clone renderers start forced off, so Player 1's camera never draws them. BeginCamera
        // turns them on only for Player 2.
        foreach (Renderer r in mine) r.forceRenderingOff = true;

        c.parts = all.ToArray();
        c.mine = mine.ToArray();
        c.theirs = theirs.ToArray();
        c.theirsOff = new bool[c.theirs.Length];
        // Activation happens only after the clones are stripped and configured.
        c.holder.SetActive(true);

        if (c.quad != null)
        {
            // Reading Renderer.material gives this renderer its own material instance, so alpha
            // changes stay on the copy. Drop destroys that instance.
            c.quadMat = c.quad.material;
            c.quad.enabled = false;
        }
        Plugin.Log.LogInfo($"Player 2 weather copy of {source.name}: {c.parts.Length} particle systems, quad={c.quad != null}.");
        return c;
    }

    /// <summary>
    /// Clones one object under the holder at the original's world pose.
    /// </summary>
    private static GameObject Clone(GameObject original, Transform holder)
    {
        // Instantiate with a parent keeps the original's local values relative to the new parent,
        // so the world position and rotation are set again on the next line.
        GameObject clone = UnityEngine.Object.Instantiate(original, holder);
        clone.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);

        // The copy only draws: its scripts, sounds and colliders are stripped.
        foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            UnityEngine.Object.DestroyImmediate(behaviour);
        foreach (AudioSource audio in clone.GetComponentsInChildren<AudioSource>(true))
            UnityEngine.Object.DestroyImmediate(audio);
        foreach (Collider col in clone.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(col);

        // The clone itself is set active, but it only comes alive when its inactive holder is
        // activated in Make.
        clone.SetActive(true);
        return clone;
    }

    private static void Drop(int i)
    {
        Copy c = Copies[i];
        // Destroying the holder removes all clones under it. The material instance is a separate
        // asset, so it is destroyed on its own.
        if (c.holder != null) UnityEngine.Object.Destroy(c.holder);
        if (c.quadMat != null) UnityEngine.Object.Destroy(c.quadMat);
        Copies.RemoveAt(i);
    }

    // -------------------------------------------------------------- camera

    public static void BeginCamera(Camera cam)
    {
        // _applied blocks a second Begin before End, which would otherwise save Player 2's own
        // values as Player 1's. Only Player 2's camera is handled, and only after Tick has
        // measured values.
        if (_applied || !_ready || cam != SplitManager.P2Cam) return;
        Character viewer = Viewer();
        if (viewer == null) return;
        _applied = true;
        _appliedFrames++;

        // The current, Player 1 globals are saved before anything is written. Restore relies on
        // this to undo every global listed in Floats and Vectors.
        for (int i = 0; i < Floats.Length; i++) SavedFloats[i] = Shader.GetGlobalFloat(Floats[i]);
        for (int i = 0; i < Vectors.Length; i++) SavedVectors[i] = Shader.GetGlobalVector(Vectors[i]);
        _savedTexture = Shader.GetGlobalTexture(WindTexture);

        Shader.SetGlobalFloat(WeatherBlend, _blend);
        Shader.SetGlobalFloat(GlobalWind, _wind);

        // The storm's own wind look, from its fog config.
        FogConfig cfg = _fogConfig;
        // The storm's wind look is written only while the blend is above 0. Otherwise Player 1's
        // values stay in place and are harmless at a blend of 0.
        if (cfg != null && _blend > 0f)
        {
            Shader.SetGlobalTexture(WindTexture, cfg.windTexture);
            Shader.SetGlobalColor(WindTint, cfg.windTint);
            Shader.SetGlobalFloat(WindSky, cfg.windSkyBrightnessValue);
            Shader.SetGlobalFloat(WindTexInfluence, cfg.windTextureInfluence);
            Shader.SetGlobalFloat(WindFogDensity, cfg.windFogDensity);
            Shader.SetGlobalFloat(WindFogTexDensity, cfg.WindFogTextureDensity);
            Shader.SetGlobalFloat(WindMix, cfg.windMixInfluence);
            Shader.SetGlobalVector(WindSpeed, new Vector4(cfg.windSpeed.x, cfg.windSpeed.y, 0f, 0f));

            Vector3 f = cfg.transform.forward;
            // This is the rotation that turns up onto the config's forward. For forward (0,0,1)
            // the cross product is (1,0,0), so the axis is (-1,0,0) and the angle is 90.
            Vector3 axis = -Vector3.Cross(Vector3.up, f);
            float angle = Vector3.Angle(Vector3.up, f);
            if (cfg.straightDown) { axis = Vector3.forward; angle = 180f; }
            Shader.SetGlobalVector(WindAxis, new Vector4(axis.x, axis.y, axis.z, 0f));
            Shader.SetGlobalFloat(WindAngle, angle);
            Shader.SetGlobalFloat(WindScale, cfg.windSphereScale);
        }

        // Safe-zone globals are written only when the safe-zone manager is active. The position is
        // written only once Tick has found a zone.
        if (_gloom)
        {
            Shader.SetGlobalFloat(SafeZone, 1f - _safeBlend);
            Shader.SetGlobalFloat(GloomVis, _visOffset);
            if (_hasSafePos) Shader.SetGlobalVector(SafeZonePos, _safePos);
        }

        if (OrbFogHandler.Instance != null) Shader.SetGlobalFloat(CloseMod, _closeFog);
        if (_playerParams != null) Shader.SetGlobalVector(PlayerPos, viewer.Center + _playerParams.playerCenterOffset);

        ApplySky();
        ApplyLava(cam);

        FogCutoutZone zone = CutZone(viewer.Center);
        // When Player 2 is in the handler's current zone, the cutout globals are left as they are.
        if (zone != null && !ReferenceEquals(zone, _cutout.currentCutoutZone))
        {
            Shader.SetGlobalVector(CutPos, zone.transform.position);
            Shader.SetGlobalFloat(CutMin, zone.min);
            Shader.SetGlobalFloat(CutMax, zone.max);
            Shader.SetGlobalFloat(CutAmount, _cutAmount);
        }

        _fogMoved = false;
        if (_fog != null && _fog.isActiveAndEnabled && _fog.stops != null)
        {
            Transform t = _fog.transform;
            _fogSavedPos = t.position;
            Vector3 pos = viewer.Center;
            // The fog object is moved to Player 2's x and z, with z clamped to between -10000 and
            // 870, and kept at its fog height. Its old position is saved for Restore.
            t.position = new Vector3(pos.x, _fog.fogHeight, Mathf.Clamp(pos.z, -10000f, 870f));
            _fogMoved = true;
        }

        // The copies are turned on and the originals hidden, with each original's prior state kept
        // in theirsOff.
        for (int i = 0; i < Copies.Count; i++)
        {
            Copy c = Copies[i];
            for (int m = 0; m < c.mine.Length; m++)
                if (c.mine[m] != null) c.mine[m].forceRenderingOff = false;
            for (int t = 0; t < c.theirs.Length; t++)
            {
                Renderer r = c.theirs[t];
                if (r == null) continue;
                c.theirsOff[t] = r.forceRenderingOff;
                r.forceRenderingOff = true;
            }
        }
    }

    public static void EndCamera(Camera cam)
    {
        // The end of any other camera's render is ignored, so only the Player 2 render that began
        // the swap ends it.
        if (!_applied || cam != SplitManager.P2Cam) return;
        Restore();
    }

    /// <summary>
    /// Writes back everything BeginCamera saved, and sets the copies and originals back to Player
    /// 1's rendering state. It does nothing unless a swap is in place, so Reset can call it at any
    /// time.
    /// </summary>
    private static void Restore()
    {
        if (!_applied) return;
        _applied = false;

        for (int i = 0; i < Floats.Length; i++) Shader.SetGlobalFloat(Floats[i], SavedFloats[i]);
        for (int i = 0; i < Vectors.Length; i++) Shader.SetGlobalVector(Vectors[i], SavedVectors[i]);
        Shader.SetGlobalTexture(WindTexture, _savedTexture);
        _savedTexture = null;
        RestoreSkyAndLava();
        if (_fogMoved && _fog != null) _fog.transform.position = _fogSavedPos;
        _fogMoved = false;

        for (int i = 0; i < Copies.Count; i++)
        {
            Copy c = Copies[i];
            for (int m = 0; m < c.mine.Length; m++)
                if (c.mine[m] != null) c.mine[m].forceRenderingOff = true;
            for (int t = 0; t < c.theirs.Length; t++)
                if (c.theirs[t] != null) c.theirs[t].forceRenderingOff = c.theirsOff[t];
        }
    }

    // The sun, the moon and their flare are dimmed by the storms over Player 2 instead of player 1's;
    // the lava plane and its renderer follow Player 2's camera.
    private static bool _applied;
    /// <summary>
    /// Records the fog's position before BeginCamera moved it, and whether it was moved.
    /// </summary>
    private static Vector3 _fogSavedPos;
    private static bool _fogMoved;
    /// <summary>
    /// These counters exist only for Status, to show how many Player 2 renders and sky swaps have
    /// happened.
    /// </summary>
    private static int _appliedFrames;
    private static int _skyFrames;
    private static bool _skyChanged;
    private static float _sunSaved;
    private static float _moonSaved;
    private static float _flareSaved;
    private static bool _lavaChanged;
    private static bool _lavaRendSaved;
    private static bool _lavaMoved;
    private static Vector3 _lavaPosSaved;
    private static Quaternion _lavaRotSaved;

    /// <summary>
    /// Recomputes sun, moon and lens-flare intensity with Player 2's storm factors in place of
    /// Player 1's.
    /// </summary>
    private static void ApplySky()
    {
        _skyChanged = false;
        DayNightManager day = DayNightManager.instance;
        if (day == null || day.sun == null || day.moon == null || day.currentProfile == null ||
            day.newProfile == null)
            return;

        // `storm = -(snowstormWindFactor * 1.75 + rainstormWindFactor * 1.25)`.
        float forPlayerOne = -(day.snowstormWindFactor * 1.75f + day.rainstormWindFactor * 1.25f);
        // Snow weighs 1.75 and rain 1.25. For example, a snow factor of 0.5 gives -0.875.
        float forPlayerTwo = -(_snowFactor * 1.75f + _rainFactor * 1.25f);
        // When both players' storm terms are within 0.005, the sky is left as it is and nothing is
        // saved, so RestoreSkyAndLava skips it.
        if (Mathf.Abs(forPlayerOne - forPlayerTwo) < 0.005f) return;

        _skyChanged = true;
        _skyFrames++;
        _sunSaved = day.sun.intensity;
        _moonSaved = day.moon.intensity;

        float sunAlpha = day.sun.color.a;
        float peak = Mathf.Lerp(day.currentProfile.sunIntensity, day.newProfile.sunIntensity, day.profileBlend);
        // Sun and moon are floored at 0.015; the flare is not. For example, sunAlpha 1, peak 2 and
        // a Player 2 term of -0.875 give a sun of 0.125, and the moon falls to the floor.
        day.sun.intensity = Mathf.Max(0.015f, (sunAlpha * 2f - 1f) * 0.5f * peak + forPlayerTwo);
        day.moon.intensity = Mathf.Max(0.015f, (1f - sunAlpha * 2f) * 0.5f * peak + forPlayerTwo);
        if (day.lensFlare != null)
        {
            _flareSaved = day.lensFlare.intensity;
            day.lensFlare.intensity = (sunAlpha - 0.5f) * 2f * day.lensFlareStr + forPlayerTwo;
        }
    }

    /// <summary>
    /// Adjusts the lava for Player 2's camera. It sets the height global, sets visibility by the
    /// camera's z, and moves a lava renderer parented to the main camera. _lavaChanged and
    /// _lavaMoved tell RestoreSkyAndLava what to undo.
    /// </summary>
    private static void ApplyLava(Camera cam)
    {
        _lavaChanged = false;
        _lavaMoved = false;
        LavaPost lava = _lava;
        if (lava == null || !lava.isActiveAndEnabled || lava.lava1 == null || lava.lava2 == null ||
            lava.rend == null)
            return;

        _lavaChanged = true;
        float z = cam.transform.position.z;

        if (lava.thresholdTransform != null)
        {
            bool below = z < lava.thresholdTransform.position.z;
            // The height is written only when Player 2's side of the threshold differs from the
            // handler's firstIsActive. LavaHeight is in Floats, so Restore puts it back.
            if (below != lava.firstIsActive)
                Shader.SetGlobalFloat(LavaHeight, below ? lava.lava1.position.y : lava.lava2.position.y);
        }

        _lavaRendSaved = lava.rend.enabled;
        // The lava renderer is shown only once Player 2's camera is at or past the fade-in z.
        if (lava.lavaFadeIn != null) lava.rend.enabled = z >= lava.lavaFadeIn.position.z;

        // A lava renderer inside the main camera's hierarchy is carried onto Player 2's view for
        // this render and put back afterwards.
        MainCamera main = MainCamera.instance;
        Transform lavaTransform = lava.rend.transform;
        if (main != null && lavaTransform.IsChildOf(main.transform))
        {
            _lavaPosSaved = lavaTransform.position;
            _lavaRotSaved = lavaTransform.rotation;
            Transform from = main.transform;
            Transform to = cam.transform;
            // The renderer's pose relative to the main camera is carried over to the same pose
            // relative to Player 2's camera.
            lavaTransform.SetPositionAndRotation(to.TransformPoint(from.InverseTransformPoint(lavaTransform.position)),
                to.rotation * (Quaternion.Inverse(from.rotation) * lavaTransform.rotation));
            _lavaMoved = true;
        }
    }

    /// <summary>
    /// Undoes only what ApplySky and ApplyLava recorded, then clears the flags so a later Restore
    /// cannot apply the saved values twice.
    /// </summary>
    private static void RestoreSkyAndLava()
    {
        if (_skyChanged)
        {
            DayNightManager day = DayNightManager.instance;
            if (day != null)
            {
                if (day.sun != null) day.sun.intensity = _sunSaved;
                if (day.moon != null) day.moon.intensity = _moonSaved;
                if (day.lensFlare != null) day.lensFlare.intensity = _flareSaved;
            }
            _skyChanged = false;
        }
        if (_lavaChanged && _lava != null && _lava.rend != null)
        {
            _lava.rend.enabled = _lavaRendSaved;
            if (_lavaMoved) _lava.rend.transform.SetPositionAndRotation(_lavaPosSaved, _lavaRotSaved);
        }
        _lavaChanged = false;
        _lavaMoved = false;
    }

    /// <summary>
    /// Restores any active swap before destroying copies, so no renderer is left hidden. It then
    /// clears scene references and cached values back to their start state. Because _nextScan
    /// becomes 0, the next Tick with a viewer scans at once.
    /// </summary>
    public static void Reset()
    {
        Restore();
        for (int i = Copies.Count - 1; i >= 0; i--) Drop(i);
        _storms = new StormVisual[0];
        _dispels = new DispelFogField[0];
        _fog = null;
        _playerParams = null;
        _lava = null;
        _cutout = null;
        _cutIdx = 0;
        _cutAmount = 0f;
        _rainFactor = 0f;
        _snowFactor = 0f;
        _fogConfig = null;
        _blend = 0f;
        _wind = 0f;
        _safeBlend = 1f;
        _visOffset = 0f;
        _hasSafePos = false;
        _closeFog = 1f;
        _nextScan = 0f;
        _ready = false;
    }

    /// <summary>
    /// Builds a one-line diagnostic string. A sun value of -1 means there is no sun to read. The
    /// final "P1 globals" part reads the shader globals as they stand, which are Player 1's values
    /// when called outside Player 2's render.
    /// </summary>
    public static string Status()
    {
        int playing = 0;
        foreach (Copy c in Copies) if (c.playing) playing++;
        return
            $"fog: storms={_storms.Length} copies={Copies.Count} playing={playing} blend={_blend:0.00} wind={_wind:0.00} safe={1f - _safeBlend:0.00} close={_closeFog:0.00}" +
            $" sky={_rainFactor:0.00}/{_snowFactor:0.00} sun={(DayNightManager.instance != null && DayNightManager.instance.sun != null ? DayNightManager.instance.sun.intensity : -1f):0.00} skyApplied={_skyFrames} lava={_lava != null} cut={(_cutout != null ? _cutIdx.ToString() : "none")}" +
            $" oldFog={(_fog != null && _fog.isActiveAndEnabled)} applied={_appliedFrames} gloom={_gloom}" +
            $" | P1 globals blend={Shader.GetGlobalFloat(WeatherBlend):0.00} wind={Shader.GetGlobalFloat(GlobalWind):0.00} safe={Shader.GetGlobalFloat(SafeZone):0.00} close={Shader.GetGlobalFloat(CloseMod):0.00}";
    }
}
