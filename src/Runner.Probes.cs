/*
 * Drives a split-screen party from the airport onto the island, then runs a series of in-game
 * checks and reports each one through the note callback as a name, a pass flag and a detail
 * string. The routine is a coroutine: every check changes game state (statuses, fog, positions,
 * spawned items), waits with yields, reads the result and puts things back. Most checks run one
 * player at a time, using Ctx.Enter to act as that player and returning to player 1 afterwards.
 * Sound checks clear Sounds and set listening around the action, then read the entries Sounds
 * holds afterwards. Command-line switches swap the standard run for HUD, backpack or fog-probe
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace PeakSplitScreen;

public partial class Runner
{
	// Takes the party onto the island and checks, player by player, that hazards and statuses reach
	// the right character and that the sounds they make start for that player.
	private IEnumerator HazardTest(List<Gamepad> pads, int n, Action<string, bool, string> note, string dir)
	{
		// Get on the island.
		var kiosk = UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>();
		// Without a kiosk there is no way to start the game, so the whole test stops here with one
		// failed note.
		if (kiosk == null)
		{
			note("island", false, "no check-in kiosk");
			yield break;
		}
		// The scene name is taken before StartGame so the wait below can tell when a different
		// scene has become active.
		var fromScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
		kiosk.StartGame(0);
		// Gives the scene change up to 300 s of real time; realtimeSinceStartup is used so pausing
		// or time scaling cannot stretch the limit.
		var deadline = Time.realtimeSinceStartup + 300f;
		while (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == fromScene && Time.realtimeSinceStartup < deadline)
			yield return null;
		// Checked again after the loop because the loop also ends on timeout; an unchanged scene
		// name means the load never happened.
		if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == fromScene)
		{
			note("island", false, "the island didn't load within 5 minutes");
			yield break;
		}
		// A second 300 s budget starts once the scene has changed, for split-screen setup and the
		// local character to appear.
		deadline = Time.realtimeSinceStartup + 300f;
		// All four conditions must hold before moving on; on timeout the note below still runs and
		// reports failure.
		while ((!Split.Active || !Split.AllSpawned || !Split.ViewsReady || Character.localCharacter == null) && Time.realtimeSinceStartup < deadline)
			yield return null;
		// The pass flag uses only AllSpawned and ViewsReady, while the detail string records the
		// scene name and the spawn report for diagnosis.
		note("island", Split.AllSpawned && Split.ViewsReady, "scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + ", " + Split.SpawnReport());
		yield return new WaitForSeconds(5f);

		// Passed-out players can't be tested. Wait until the party is actually up.
		deadline = Time.realtimeSinceStartup + 60f;
		// Players whose CharOf is null do not hold the wait; it ends when no existing character is
		// passed out or fully passed out, or after 60 s.
		while (Enumerable.Range(1, n).Any(j => Split.CharOf(j) != null && (Split.CharOf(j).data.passedOut || Split.CharOf(j).data.fullyPassedOut)) && Time.realtimeSinceStartup < deadline)
			yield return null;
		yield return new WaitForSeconds(2f);

		// One Character per player, in the order the pads/cameras were built.
		var cs = new Character[n + 1];
		// Index 0 stays null so cs[k] lines up with player number k; later arrays built with
		// Range(0, n + 1) keep that same layout.
		for (var k = 1; k <= n; k++) cs[k] = Split.CharOf(k);

		// Optional extra checks.
		if (Enumerable.Contains(Environment.GetCommandLineArgs(), "-hud-test"))
		{
			// The HUD run replaces all the checks below; yield break ends the routine once it
			// returns.
			yield return HudBars(n, note, dir, cs);
			yield break;
		}
		if (Enumerable.Contains(Environment.GetCommandLineArgs(), "-backpack-test"))
		{
			// The backpack run likewise replaces the standard checks.
			yield return BackpackSwap(pads, n, note, cs);
			yield break;
		}

		// The fog probe only logs, saves screenshots and measures; it calls note for nothing and
		// ends the routine when done.
		if (Enumerable.Contains(Environment.GetCommandLineArgs(), "-fog-probe"))
		{
			// Look straight ahead, not straight down, once the probe starts.
			for (var j = 1; j <= n; j++)
				cs[j].data.lookValues = new Vector2(cs[1].data.lookValues.x, 5f);
			// Gives the cameras time to render with the new look values before they are read.
			yield return new WaitForSeconds(1.5f);

			// Each camera's clip planes, viewport, render target and graphics API are logged; an
			// exception while reading one camera is logged and the loop moves on to the next.
			for (var j = 1; j <= n; j++)
			{
				var cam = Split.CamOf(j);
				try
				{
					UnityEngine.Debug.Log(string.Format("[SplitScreen] fog probe camera {0}: far {1} near {2} rect {3} pixelRect {4} target {5} api {6} uv-starts-top {7}",
						j, cam.farClipPlane, cam.nearClipPlane, cam.rect, cam.pixelRect, cam.targetTexture ? cam.targetTexture.name : "screen", SystemInfo.graphicsDeviceType, SystemInfo.graphicsUVStartsAtTop));
				}
				catch (Exception e)
				{
					UnityEngine.Debug.Log("[SplitScreen] fog probe: " + e.Message);
				}
			}

			// What the Post Fog layer is made of: its material's shader, properties and keywords.
			var quad = UnityEngine.Object.FindObjectsByType<CameraQuad>(FindObjectsSortMode.None).FirstOrDefault(q => q.name == "Post Fog");
			// A missing quad or renderer leaves mat null, which skips the material dump instead of
			// throwing.
			var mat = quad ? quad.GetComponent<Renderer>()?.sharedMaterial : null;
			if (mat)
				UnityEngine.Debug.Log("[SplitScreen] fog probe: Post Fog material " + mat.name + ", shader " + mat.shader.name + ", properties: "
					+ string.Join(", ", Enumerable.Range(0, mat.shader.GetPropertyCount()).Select(i => mat.shader.GetPropertyName(i) + " " + mat.shader.GetPropertyType(i)))
					+ " ; keywords " + string.Join(" ", mat.shaderKeywords));

			// Sized n + 1 so Brightness can fill one value per player at indices 1..n; index 0 is
			// left out of the log.
			var light = new float[n + 1];
			yield return Brightness(n, light);
			UnityEngine.Debug.Log("[SplitScreen] fog probe brightness normal: " + string.Join(", ", Enumerable.Range(1, n).Select(k => light[k].ToString("0.000"))));
			ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "splitscreen-test-fogprobe.png"));
			yield return new WaitForSeconds(1.5f);

			// Draw distance: for each direction, how much of each player's view changes as the far
			// plane comes in, compared with the frame at full distance.
			foreach (var yaw in new[] { 0f, 90f, 180f, 270f })
			{
				// All players face the same yaw with a slight pitch so each compass direction is
				// compared across every view.
				for (var j = 1; j <= n; j++)
					cs[j].data.lookValues = new Vector2(yaw, 3f);
				yield return new WaitForSeconds(1f);
				// The first capture in the far list below, taken at 1500, becomes the reference;
				// each later capture is compared with it.
				Color32[] full = null;
				var report = "";
				foreach (var far in new[] { 1500f, 1000f, 700f, 500f, 350f, 250f })
				{
					for (var j = 1; j <= n; j++)
						Split.CamOf(j).farClipPlane = far;
					yield return new WaitForSeconds(0.4f);
					// ScreenCapture.CaptureScreenshotAsTexture has to run after rendering has
					// finished, which is why the end-of-frame wait comes right before it.
					yield return new WaitForEndOfFrame();
					var shot = ScreenCapture.CaptureScreenshotAsTexture();
					var px = shot.GetPixels32();
					// The pixels are copied into px first, so the texture can be destroyed at once
					// and does not pile up over the 24 captures.
					UnityEngine.Object.Destroy(shot);
					if (full == null)
						full = px;
					else
						report += $" | far {far}: " + string.Join(" ", Enumerable.Range(1, n).Select(k => PixelChange(full, px, k)));
				}
				// The far plane is put back to 1500 before the next direction so each direction
				// starts from full distance.
				for (var j = 1; j <= n; j++)
					Split.CamOf(j).farClipPlane = 1500f;
				UnityEngine.Debug.Log($"[SplitScreen] fog probe draw distance, looking {yaw}: (average change per pixel / share of pixels changed a lot){report}");
				ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, $"splitscreen-test-fogprobe-{yaw}.png"));
				yield return new WaitForSeconds(1f);
			}

			// What the other players' draw distance costs.
			for (var j = 1; j <= n; j++)
				cs[j].data.lookValues = new Vector2(0f, 3f);
			yield return new WaitForSeconds(1f);
			// Only players 2..n change draw distance while player 1 keeps its own, and the final
			// 1500 puts them back; each step is timed for 12 s.
			foreach (var far in new[] { 1500f, 1000f, 700f, 500f, 1500f })
			{
				for (var j = 2; j <= n; j++)
					Split.CamOf(j).farClipPlane = far;
				yield return new WaitForSeconds(2f);
				if (far == 1000f)
					ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "splitscreen-test-fogprobe-far1000.png"));
				// MeasureFps leaves its results in fpsAvg and fpsWorstMs, which the log line below
				// reads.
				yield return MeasureFps(12f);
				UnityEngine.Debug.Log(string.Format("[SplitScreen] fog probe fps with players 2-{0} drawing {1} m: average {2:0.0} fps, slowest frame {3:0} ms", n, far, fpsAvg, fpsWorstMs));
			}
			yield break;
		} // ends -fog-probe

		// Either the fog handler or its sphere missing fails the check rather than skipping it.
		var fog = UnityEngine.Object.FindAnyObjectByType<OrbFogHandler>();
		FogSphere fogSphere = fog != null ? fog.GetComponentInChildren<FogSphere>() : null;
		if (fog == null || fogSphere == null)
			note("closing fog chills everyone in it", false, "no fog on this map");
		else
		{
			// Close the fog in past the nearest player for 6 s, then put it back as it was.
			var size = fog.currentSize;
			// All four fog settings are saved so they can be put back exactly once the 6 s are
			// over.
			var enable = fogSphere.ENABLE;
			var arrived = fog.hasArrived;
			var moving = fog.isMoving;
			var inFog = new bool[n + 1];
			// Cold is cleared first so any cold measured afterwards comes from this fog.
			for (var j = 1; j <= n; j++)
				Clear(j, CharacterAfflictions.STATUSTYPE.Cold);
			// Distance from the sphere's centre to the closest player; the fog radius is set 20 m
			// inside that so every player ends up outside the sphere.
			var nearest = Enumerable.Range(1, n).Min(j => Vector3.Distance(cs[j].Center, fogSphere.transform.position));
			// Time.deltaTime is added each frame, so the loop runs for about 6 s of game time and
			// yields once per frame.
			for (var t = 0f; t < 6f; t += Time.deltaTime)
			{
				// Writing these every frame, not once, keeps the fog at this size and enabled for
				// the whole window.
				fog.hasArrived = true;
				fog.isMoving = false;
				// Example: nearest player 50 m away gives a radius of 30; at 15 m the result would
				// be -5, so Max raises it to 1.
				fog.currentSize = Mathf.Max(1f, nearest - 20f);
				fogSphere.ENABLE = 1f;
				// The OR latches: a player counts as in fog if any single frame reported it.
				for (var j = 1; j <= n; j++)
					inFog[j] |= cs[j].data.isInFog;
				// The screenshot fires only on frames whose t lands in this 0.05 s window, so at
				// frame steps longer than that it may not fire at all.
				if (t > 3f && t < 3.05f)
					ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "splitscreen-test-fog.png"));
				yield return null;
			}
			// Cold is read before the fog is restored; index 0 is a placeholder so cold[j] belongs
			// to player j.
			var cold = Enumerable.Range(0, n + 1).Select(j => j == 0 ? 0f : cs[j].refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold)).ToArray();
			fog.currentSize = size;
			fog.hasArrived = arrived;
			fog.isMoving = moving;
			fogSphere.ENABLE = enable;
			// One frame passes after restoring the fog before the result is reported.
			yield return null;
			note("closing fog chills everyone in it", Enumerable.Range(1, n).All(j => inFog[j] && cold[j] > 0f),
				"6 s in the fog: " + string.Join(", ", Enumerable.Range(1, n).Select(j => $"player {j} in fog {inFog[j]}, cold {cold[j]:0.00}")));
			for (var j = 1; j <= n; j++)
				Clear(j, CharacterAfflictions.STATUSTYPE.Cold);
		} // ends closing fog chills everyone in it
		yield return new WaitForSeconds(1f);

		// ── Test: each negative status plays its hurt sound for the player it hits ──
		var hurtStatuses = new[]
		{
			(CharacterAfflictions.STATUSTYPE.Poison, "poison"),
			(CharacterAfflictions.STATUSTYPE.Injury, "injury"),
			(CharacterAfflictions.STATUSTYPE.Cold, "cold"),
		};
		// Each status is tested on every player before the next status starts.
		foreach (var (status, statusName) in hurtStatuses)
		{
			for (var j = 1; j <= n; j++)
			{
				var afflictions = cs[j].refs.afflictions;
				// The hurt sound expected depends on the status: Poison uses injuryPoison, Cold
				// uses injuryIce, and anything else, here Injury, uses injurySmall.
				var expected = status == CharacterAfflictions.STATUSTYPE.Poison ? afflictions.injuryPoison : status == CharacterAfflictions.STATUSTYPE.Cold ? afflictions.injuryIce : afflictions.injurySmall;
				Sounds.Clear();
				listening = true;
				// The status is added while running as player j; the finally returns to player 1
				// even if AddStatus throws.
				Ctx.Enter(j);
				try
				{
					afflictions.AddStatus(status, 0.05f, false, true, true, false, false);
				}
				finally
				{
					Ctx.Enter(1);
				}
				// A quarter second lets the sound be requested and start before listening ends.
				yield return new WaitForSeconds(0.25f);
				listening = false;
				// Entries are matched on their first item, the sound; the third item marks whether
				// it started and the fourth which player it ran as.
				var asked = Sounds.Where(x => x.Item1 == expected).ToList();
				// The first active, enabled listener is the reference for the distance checks
				// below.
				var listener = UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None).FirstOrDefault(l => l.isActiveAndEnabled);
				// Only sources playing one of the expected sound's clips count; a null expected
				// yields an empty list.
				var playing = expected
					? UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.isPlaying && s.clip && expected.clips.Contains(s.clip)).ToList()
					: new List<AudioSource>();
				var playingText = string.Join("; ", playing.Select(s => $"{s.clip.name} {(listener ? Vector3.Distance(s.transform.position, listener.transform.position) : -1f):0.0} m from the listener, pan {s.panStereo:0.00}"));
				// Passing needs a started request and a playing source that lies within its own
				// maxDistance of the active listener.
				var heard = asked.Any(x => x.Item3) && playing.Any(s => listener && Vector3.Distance(s.transform.position, listener.transform.position) <= s.maxDistance);
				note($"player {j} hears a {statusName} hurt sound", heard,
					string.Format("{0}: asked {1}x, started {2}x", expected ? expected.name : "no sound set", asked.Count, asked.Count(x => x.Item3))
					+ (asked.Count > 0 ? string.Format(" (asked while running as player {0}, {1:0.0} m from player {2})", asked[0].Item4, Vector3.Distance(asked[0].Item2, cs[j].Center), j) : "")
					+ "; playing now: " + (playing.Count == 0 ? "none" : playingText)
					+ "; all sounds asked: " + string.Join(", ", Sounds.Select(x => x.Item1 ? x.Item1.name : "?").Distinct()));
				// The status is cleared and a short pause follows so each trial starts from zero.
				Clear(j, status);
				yield return new WaitForSeconds(0.4f);
			}
		}

		// ── Test: each player eats poisonous food, then gets a cactus dropped on them ──
		var poisonFood = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values
			.FirstOrDefault(i => i && i.GetComponentInChildren<Action_InflictPoison>(true));
		// Both items are the first in the item lookup carrying the component, inactive children
		// included; either may be null, which skips that part.
		var cactus = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values
			.FirstOrDefault(i => i && i.GetComponentInChildren<CactusBall>(true));
		for (var k = 1; k <= n; k++)
		{
			var victim = cs[k];
			// The pad control that maps to UsePrimary for player k, pressed below to eat.
			var useButton = ControlFor(k, pads[k], "UsePrimary");
			if (poisonFood)
			{
				// Spawned half a metre above the victim's centre so it can be grabbed from where
				// they stand.
				var spawned = PhotonNetwork.InstantiateItemRoom(poisonFood.name, victim.Center + Vector3.up * 0.5f, Quaternion.identity, true);
				yield return new WaitForSeconds(1f);
				var item = spawned ? spawned.GetComponent<Item>() : null;
				if (item)
				{
					// Interact runs as player k so the victim picks up the item.
					Ctx.Enter(k);
					try
					{
						item.Interact(victim);
					}
					finally
					{
						Ctx.Enter(1);
					}
				}
				yield return new WaitForSeconds(1.5f);
				Sounds.Clear();
				listening = true;
				// Poison and the held item are sampled after pickup and before eating, as the
				// baseline.
				var poisonBefore = victim.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
				var held = (bool)victim.data.currentItem;
				var until = Time.realtimeSinceStartup + 4f;
				// The use button is re-queued every frame for 4 s so the pad reads as held down
				// for the whole eating time.
				while (Time.realtimeSinceStartup < until)
				{
					InputSystem.QueueStateEvent(pads[k], StateFor(pads[k], Vector2.zero, new[] { useButton }));
					yield return null;
				}
				// A default state releases every button and stick on that pad.
				InputSystem.QueueStateEvent(pads[k], default(GamepadState));
				yield return new WaitForSeconds(6f);
				listening = false;
				// Only sounds within 8 m of the victim count toward the result.
				var heardNearby = Sounds.Where(x => Vector3.Distance(x.Item2, victim.Center) < 8f).ToList();
				note(
					$"player {k} eats poisonous food and hears it",
					victim.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison) > poisonBefore
						& heardNearby.Any(x => x.Item3 && Split.CharOf(x.Item4) == victim),
					$"{poisonFood.name}: held {held}, poison {poisonBefore:0.00} -> {victim.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison):0.00}; sounds near player {k}: "
					+ string.Join(", ", heardNearby.GroupBy(x => x.Item1.name).Select(
						g => g.Key + " " + g.Count(x => x.Item3) + "/" + g.Count() + " started (as player " + g.First().Item4 + ")")));
				Clear(k, CharacterAfflictions.STATUSTYPE.Poison);
			} // ends poisonous food

			if (cactus)
			{
				Sounds.Clear();
				listening = true;
				// Thorns are sampled before the cactus falls so a rise can be credited to it.
				var thornsBefore = victim.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Thorns);
				// Dropped 1.2 m above the victim's centre so it falls onto them.
				PhotonNetwork.InstantiateItemRoom(cactus.name, victim.Center + Vector3.up * 1.2f, Quaternion.identity, true);
				yield return new WaitForSeconds(3f);
				listening = false;
				var heardThorns = Sounds.Where(x => Vector3.Distance(x.Item2, victim.Center) < 8f).ToList();
				var thornsAfter = victim.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Thorns);
				note(
					$"player {k} gets stuck by a cactus and hears it",
					thornsAfter > thornsBefore && heardThorns.Any(x => x.Item3 && Split.CharOf(x.Item4) == victim),
					$"thorns {thornsBefore:0.00} -> {thornsAfter:0.00}; sounds near player {k}: "
					+ string.Join(", ", heardThorns.GroupBy(x => x.Item1.name).Select(
						g => g.Key + " " + g.Count(x => x.Item3) + "/" + g.Count() + " started (as player " + g.First().Item4 + ")")));
			} // ends cactus
			yield return new WaitForSeconds(0.5f);
		}

		// ── Test: each player alone in a poison cloud ──
		// The player is moved 12 m to their side, onto the ground if there is some, so nobody
		// else is in the cloud's reach.
		for (var k = 1; k <= n; k++)
		{
			var me = cs[k];
			// Crossing up with the flat look direction gives a horizontal sideways vector.
			var side = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(me.data.lookDirection, Vector3.up).normalized);
			// Looking straight up or down leaves no flat component, giving zero, so a fixed
			// direction is used instead.
			if (side == Vector3.zero)
				side = Vector3.right;
			var spot = me.Center + side * 12f;
			// Casts from 5 m above to 20 m below the spot against terrain; on a hit the player
			// lands 1.1 m above the ground.
			var ground = HelperFunctions.LineCheck(spot + Vector3.up * 5f, spot + Vector3.down * 20f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
			if (ground.transform)
				spot = ground.point + Vector3.up * 1.1f;
			me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, spot, false);
			yield return new WaitForSeconds(1.5f);
			// Logged only to show how far away the others are; with a single player the list is
			// empty and 99 is reported.
			var nearestOther = Enumerable.Range(1, n).Where(j => j != k).Select(j => Vector3.Distance(cs[j].Center, me.Center)).DefaultIfEmpty(99f).Min();
			// A throwaway object carries a poison emitter of radius 2.5 m at the player's centre
			// and is destroyed after 5 s.
			var cloud = new GameObject("SplitScreen test poison cloud");
			cloud.transform.position = me.Center;
			var emitter = cloud.AddComponent<StatusEmitter>();
			emitter.statusType = CharacterAfflictions.STATUSTYPE.Poison;
			emitter.amount = 0.15f;
			emitter.radius = 2.5f;
			emitter.inZoneWarning = true;
			emitter.extraWarningTime = 1f;
			var before = me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
			Sounds.Clear();
			listening = true;
			yield return new WaitForSeconds(5f);
			listening = false;
			UnityEngine.Object.Destroy(cloud);
			var after = me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
			var heard = Sounds.Where(x => Vector3.Distance(x.Item2, me.Center) < 8f).ToList();
			note(
				$"player {k} alone in a poison cloud gets poisoned and hears it",
				after > before + 0.05f && heard.Any(x => x.Item3 && Split.CharOf(x.Item4) == me),
				string.Format("others {0:0} m away; poison {1:0.00} -> {2:0.00} in 5 s; sounds near player {3}: ", nearestOther, before, after, k)
				+ string.Join(", ", heard.GroupBy(x => x.Item1.name).Select(g => g.Key + " " + g.Count(x => x.Item3) + "/" + g.Count() + " started")));
			Clear(k, CharacterAfflictions.STATUSTYPE.Poison);
			yield return new WaitForSeconds(0.5f);
		}

		// ── Test: the nearest Venus flytrap bites each player in turn ──
		var trap = UnityEngine.Object.FindObjectsByType<VenusFlyTrap>(FindObjectsSortMode.None)
			.OrderBy(f => Vector3.Distance(f.transform.position, cs[1].Center)).FirstOrDefault();
		if (!trap)
			note("Venus flytrap", true, "no flytrap loaded on this part of the island (skipped)");
		// The loop also stops if the trap object stops existing partway through.
		for (var k = 1; k <= n && trap; k++)
		{
			var me = cs[k];
			var trapView = trap.GetComponentInParent<PhotonView>() ?? trap.GetComponentInChildren<PhotonView>();
			// Let the previous player go first.
			var waitStart = Time.realtimeSinceStartup;
			while (trapVictimOf(trap) && Time.realtimeSinceStartup - waitStart < 10f)
				yield return null;
			yield return new WaitForSeconds(6f);
			// The player is placed 1.5 m above the trap before the bite.
			me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, trap.transform.position + Vector3.up * 1.5f, false);
			yield return new WaitForSeconds(1f);
			var before = me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
			Sounds.Clear();
			listening = true;
			// The bite RPC is sent while running as player k, with their photon view as the
			// target.
			Ctx.Enter(k);
			try
			{
				trapView.RPC("RPC_BitePlayer", RpcTarget.All, me.photonView);
			}
			finally
			{
				Ctx.Enter(1);
			}
			yield return new WaitForSeconds(4.5f);
			listening = false;
			// Checked after 4.5 s: the trap should still be holding this player.
			var held = trapVictimOf(trap) == me;
			var after = me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
			// The status with this raw value is cleared, then the trap is checked 1.5 s later for
			// having let go.
			Clear(k, (CharacterAfflictions.STATUSTYPE)14);
			yield return new WaitForSeconds(1.5f);
			var letGo = trapVictimOf(trap) != me;
			var heard = Sounds.Where(x => Vector3.Distance(x.Item2, me.Center) < 8f).ToList();
			note(
				$"player {k} in a flytrap gets poisoned, hears it and is let go",
				(held && after > before && heard.Any(x => x.Item3 && Split.CharOf(x.Item4) == me)) & letGo,
				string.Format("held {0}, poison {1:0.00} -> {2:0.00} in 4.5 s, let go after breaking free {3}; sounds near player {4}: ", held, before, after, letGo, k)
				+ string.Join(", ", heard.GroupBy(x => x.Item1.name).Select(g => g.Key + " " + g.Count(x => x.Item3) + "/" + g.Count() + " started")));
			Clear(k, CharacterAfflictions.STATUSTYPE.Poison);
		}

		// ── Test: each player walks into a tick, then gets one put on them by the next player ──
		var tickCounter = AccessTools.FieldRefAccess<Bugfix, float>("counter");
		for (var k = 1; k <= n; k++)
		{
			var me = cs[k];
			var trigger = new GameObject("SplitScreen test tick");
			// The trigger starts inactive so the collider and TickTrigger are set up and placed
			// before it begins detecting anything.
			trigger.SetActive(false);
			var reach = trigger.AddComponent<SphereCollider>();
			reach.isTrigger = true;
			reach.radius = 1.5f;
			// A chance of 1 makes the tick latch on every time the player is in reach.
			trigger.AddComponent<TickTrigger>().tickChance = 1f;
			trigger.transform.position = me.Center;
			trigger.SetActive(true);
			var since = Time.realtimeSinceStartup;
			// Waits up to 3 s of real time for a tick to show on the player.
			while (!TickOn(me) && Time.realtimeSinceStartup - since < 3f)
				yield return null;
			// The trigger may already be destroyed by then, so it is checked before Destroy.
			if (trigger)
				UnityEngine.Object.Destroy(trigger);
			note($"player {k} walks into a tick and it latches on", TickOn(me), TickOn(me) ? "tick on their leg" : "no tick latched on");
			yield return TickPoisons(k, "gets poisoned by their tick and hears it");

			// Picks the next player, wrapping around: with n = 3, players 1, 2, 3 get ticks from
			// 2, 3, 1; with one player, k puts it on themselves.
			var other = k % n + 1;
			Ctx.Enter(other);
			try
			{
				// The tick is spawned while running as the other player and attached to this
				// player by view ID.
				PhotonNetwork.Instantiate("BugfixOnYou", Vector3.zero, Quaternion.identity, 0, null).GetComponent<Bugfix>().AttachBug(me.photonView.ViewID);
			}
			finally
			{
				Ctx.Enter(1);
			}
			yield return new WaitForSeconds(1.5f);
			yield return TickPoisons(k, $"gets poisoned by a tick player {other} put on them");
		}

		// ── Test: a mass-affliction item used by player 2 reaches everyone around player 1 ──
		for (var j = 2; j <= n; j++)
		{
			// Players 2..n are placed 1.8 m from player 1 at yaw j × 90°, so player 2 is at 180°
			// and player 3 at 270°.
			var around = cs[1].Center + Quaternion.Euler(0f, j * 90f, 0f) * Vector3.forward * 1.8f;
			var ground = HelperFunctions.LineCheck(around + Vector3.up * 3f, around + Vector3.down * 6f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
			cs[j].photonView.RPC("WarpPlayerRPC", RpcTarget.All, ground.transform ? ground.point + Vector3.up * 1.1f : around, false);
		}
		yield return new WaitForSeconds(2f);
		// Takes the first item whose mass-affliction action has a non-null affliction, since its
		// type is read below.
		var massItem = Zorro.Core.SingletonAsset<ItemDatabase>.Instance.itemLookup.Values.FirstOrDefault(i =>
		{
			if (i)
			{
				var action = i.GetComponentInChildren<Action_ApplyMassAffliction>(true);
				if (action)
					return action.affliction != null;
			}
			return false;
		});
		if (!massItem)
			note("mass-affliction item reaches everyone", false, "no such item in the item list");
		else
		{
			var spawned = PhotonNetwork.InstantiateItemRoom(massItem.name, cs[2].Center + Vector3.up * 0.3f, Quaternion.identity, true);
			yield return new WaitForSeconds(1f);
			// Null if spawning failed or the action is missing, reported as the item not
			// appearing.
			var mass = spawned ? spawned.GetComponentInChildren<Action_ApplyMassAffliction>(true) : null;
			if (!mass)
				note("mass-affliction item reaches everyone", false, "the item didn't appear");
			else
			{
				var type = mass.affliction.GetAfflictionType();
				// Who already had the affliction is recorded first so the report can tell "had it
				// already" from "got it".
				var had = Enumerable.Range(0, n + 1).Select(j => j > 0 && cs[j].refs.afflictions.afflictionList.Any(a => a.GetAfflictionType() == type)).ToArray();
				Ctx.Enter(2);
				try
				{
					// RunAction runs as player 2, the player the item was spawned next to.
					mass.RunAction();
				}
				finally
				{
					Ctx.Enter(1);
				}
				// Read in the same frame as RunAction; passing needs every player to have the
				// affliction by this point.
				var got = Enumerable.Range(0, n + 1).Select(j => j > 0 && cs[j].refs.afflictions.afflictionList.Any(a => a.GetAfflictionType() == type)).ToArray();
				var longest = Enumerable.Range(1, n)
					.Select(j => cs[j].refs.afflictions.afflictionList.FirstOrDefault(a => a.GetAfflictionType() == type))
					.Where(x => x != null).Select(x => x.totalTime).DefaultIfEmpty(-1f).Max();
				UnityEngine.Debug.Log(string.Format("[SplitScreen] test mass affliction: {0} lasts {1} s; in lists right after: {2}; longest {3}",
					mass.affliction.GetType().Name, mass.affliction.totalTime, string.Join(",", got.Skip(1)), longest));
				yield return new WaitForSeconds(0.5f);
				note("mass-affliction item reaches everyone", Enumerable.Range(1, n).All(j => got[j]),
					string.Format("{0} ({1}, radius {2:0} m) used by player 2: ", massItem.name, type, mass.radius)
					+ string.Join(", ", Enumerable.Range(1, n).Select(j => $"player {j} {(had[j] ? "had it already" : got[j] ? "got it" : "missed")}")));
				// That affliction type is removed from everyone so later checks start without it.
				foreach (var c in cs.Skip(1))
					c.refs.afflictions.afflictionList.RemoveAll(a => a.GetAfflictionType() == type);
			}
			if (spawned)
				PhotonNetwork.Destroy(spawned);
		}
		yield return new WaitForSeconds(1f);

		// ── Test: player 2 radiates infinite stamina to everyone within 8 m ──
		foreach (var c in cs.Skip(1))
			c.refs.afflictions.afflictionList.RemoveAll(a => a.GetAfflictionType() == Affliction.AfflictionType.InfiniteStamina);
		Ctx.Enter(2);
		try
		{
			var radiating = cs[2].refs.afflictions;
			// An 8 m aura lasting 4 s is added to player 2 while running as player 2.
			var aura = new Affliction_RadiateInfiniteStam { radius = 8f };
			aura.totalTime = 4f;
			radiating.AddAffliction(aura, false);
		}
		finally
		{
			Ctx.Enter(1);
		}
		yield return new WaitForSeconds(2f);
		var gotAura = Enumerable.Range(0, n + 1)
			.Select(j => j > 0 && cs[j].refs.afflictions.afflictionList.Any(a => a.GetAfflictionType() == Affliction.AfflictionType.InfiniteStamina)).ToArray();
		note("infinite-stamina aura reaches everyone nearby", Enumerable.Range(1, n).All(j => gotAura[j]),
			"player 2 radiating (8 m): " + string.Join(", ", Enumerable.Range(1, n).Select(j => $"player {j} {(gotAura[j] ? "yes" : "no")}")));
		// The extra 3 s runs past the aura's 4 s so it has ended before the next check.
		yield return new WaitForSeconds(3f);

		// ── Test: everyone looking at the nearest sleepy orb gets drowsy ──
		var orb = UnityEngine.Object.FindObjectsByType<OrbThatMakesYouSleepy>(FindObjectsSortMode.None)
			.OrderBy(o => Vector3.Distance(o.transform.position, cs[1].Center)).FirstOrDefault();
		if (!orb)
			note("sleepy orb", true, "no napberry orb loaded on this part of the island (skipped)");
		else
		{
			// Uses the orb's own transform when set, else the component's transform.
			var orbAt = orb.orb ? orb.orb.position : orb.transform.position;
			for (var j = 1; j <= n; j++)
			{
				// Players are spread evenly on a 3 m ring around the orb; with n = 4 they sit at
				// 90°, 180°, 270° and 360°.
				var spot = orbAt + Quaternion.Euler(0f, j * 360f / n, 0f) * Vector3.forward * 3f;
				cs[j].photonView.RPC("WarpPlayerRPC", RpcTarget.All, spot, false);
				Clear(j, CharacterAfflictions.STATUSTYPE.Drowsy);
			}
			yield return new WaitForSeconds(1.5f);
			// The orb is treated as inactive when its fake berry is missing or hidden, and the
			// check then passes regardless.
			var active = orb.fakeBerry && orb.fakeBerry.gameObject.activeInHierarchy;
			for (var t = 0f; t < 3f; t += Time.deltaTime)
			{
				for (var j = 1; j <= n; j++)
				{
					var toOrb = orbAt - cs[j].Center;
					// Yaw comes from atan2 of the flat offset and pitch from asin of its vertical
					// part; the clamp keeps asin from getting a value nudged past ±1 by rounding.
					cs[j].data.lookValues = new Vector2(Mathf.Atan2(toOrb.x, toOrb.z) * Mathf.Rad2Deg, Mathf.Asin(Mathf.Clamp(toOrb.normalized.y, -1f, 1f)) * Mathf.Rad2Deg);
				}
				// Tick is called every tenth frame during the 3 s.
				if (Time.frameCount % 10 == 0)
					orb.Tick();
				yield return null;
			}
			var drowsy = Enumerable.Range(0, n + 1).Select(j => j == 0 ? 0f : cs[j].refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy)).ToArray();
			note("sleepy orb makes everyone who looks at it drowsy", !active || Enumerable.Range(1, n).All(j => drowsy[j] > 0f),
				(active ? "" : "(the orb's berry is gone, so it's inactive) ")
				+ string.Join(", ", Enumerable.Range(1, n).Select(j => $"player {j} drowsy {drowsy[j]:0.00}")));
			for (var j = 1; j <= n; j++)
				Clear(j, CharacterAfflictions.STATUSTYPE.Drowsy);
		}

		// ── Test: a dead player's ghost shows to the others while they spectate ──
		PerView.MeasureGhosts = true;
		// With three or more players, player 1 is killed after player 2, which still leaves at
		// least one alive; with two, only player 2 is killed.
		var watched = n >= 3 ? new[] { 2, 1 } : new[] { 2 };
		foreach (var v in watched)
		{
			cs[v].photonView.RPC("RPCA_Die", RpcTarget.All);
			yield return new WaitForSeconds(4f);
			// GhostSeen is cleared 4 s after death, so the next second only records sightings of
			// the ghost already in place.
			Array.Clear(PerView.GhostSeen, 0, PerView.GhostSeen.Length);
			yield return new WaitForSeconds(1f);
			var ghost = Enumerable.FirstOrDefault(UnityEngine.Object.FindObjectsByType<PlayerGhost>(FindObjectsSortMode.None), g => g.m_target == cs[v]);
			var seenBy = Enumerable.Range(1, n).Where(k => k != v).ToList();
			// Every other player has to have seen ghost v; player v's own view must not have, as
			// the pass flag below requires.
			var shown = ghost && seenBy.All(k => PerView.GhostSeen[v, k]);
			note(
				$"player {v}'s ghost shows while they spectate",
				ghost && shown && !PerView.GhostSeen[v, v],
				ghost
					? "ghost watching " + (ghost.m_target ? ghost.m_target.name : "nobody") + "; seen by "
						+ string.Join(", ", Enumerable.Range(1, n).Select(k => k == v ? "player " + k + " " + (PerView.GhostSeen[v, v] ? "YES (own view too!)" : "no") : "player " + k + " " + (PerView.GhostSeen[v, k] ? "yes" : "no")))
						+ " (player " + v + "'s own should be no)"
					: "no ghost made for player " + v + " (dead " + cs[v].data.dead + ")");
			ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, $"splitscreen-test-ghost-{v}.png"));
			yield return new WaitForSeconds(1f);
		}
		PerView.MeasureGhosts = false;

		// Zeroes one status for player k; used between checks to reset state.
		void Clear(int k, CharacterAfflictions.STATUSTYPE type) => cs[k].refs.afflictions.SetStatus(type, 0f);

		// Whether the tick on player k poisons them and the sound starts near them.
		IEnumerator TickPoisons(int k, string what)
		{
			// TickOn may return null; the report then shows a counter of -1.
			var victim = cs[k];
			var tick = TickOn(victim);
			var before = victim.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
			Sounds.Clear();
			listening = true;
			yield return new WaitForSeconds(5f);
			listening = false;
			var after = victim.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison);
			var heard = Sounds.Where(x => Vector3.Distance(x.Item2, victim.Center) < 8f).ToList();
			note(
				$"player {k} {what}",
				after > before && heard.Any(x => x.Item3),
				$"poison {before:0.00} -> {after:0.00} in 5 s, tick counter {(tick ? tickCounter(tick) : -1f):0.0}; sounds near player {k}: "
				+ string.Join(", ", heard.GroupBy(x => x.Item1.name).Select(g => g.Key + " " + g.Count(x => x.Item3) + "/" + g.Count() + " started")));
			Clear(k, CharacterAfflictions.STATUSTYPE.Poison);
		}

		// Average change per pixel and share of pixels changed a lot, over player k's part of the screen.
		string PixelChange(Color32[] before, Color32[] now, int k)
		{
			// pixelRect and the GetPixels32 array both count rows from the bottom, so y *
			// Screen.width + x addresses the same pixel in both.
			var rect = Split.CamOf(k).pixelRect;
			var width = Screen.width;
			long sum = 0;
			var count = 0;
			var big = 0;
			for (var y = (int)rect.yMin; y < (int)rect.yMax; y++)
				for (var x = (int)rect.xMin; x < (int)rect.xMax; x++)
				{
					var i = y * width + x;
					// Indices outside either array are skipped, so a view partly off screen does
					// not throw.
					if (i < 0 || i >= before.Length || i >= now.Length)
						continue;
					// Sum of absolute R, G and B differences, 0 to 765; example: (100,120,80) to
					// (110,100,80) gives 10 + 20 + 0 = 30.
					var d = Math.Abs(now[i].r - before[i].r) + Math.Abs(now[i].g - before[i].g) + Math.Abs(now[i].b - before[i].b);
					sum += d;
					count++;
					// A difference above 48 counts as changed a lot; 30 in the example above does
					// not.
					if (d > 48)
						big++;
				}
			// Gives "average/share", for example "12.50/0.031"; "-" when no pixel fell inside the
			// view.
			return count == 0 ? "-" : $"{(float)sum / count:0.00}/{(float)big / count:0.000}";
		}
	}
}
