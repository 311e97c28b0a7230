using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PeakSplitScreen
{
	/// <summary>
	/// Gives player 2 a HUD of their own: a second GUIManager clone confined to player 2's part of the screen,
	/// while player 1's GUIManager is confined to the other part.
	/// </summary>
	internal static class P2Hud
	{
		/// <summary>
		/// DeclaredOnly is used because every base type is visited separately, so inherited statics
		/// would otherwise be read more than once.
		/// </summary>
		private const BindingFlags StaticAll = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		/// <summary>
		/// Canvases whose children are moved into a viewport covering one player's part of the screen.
		/// </summary>
		private static readonly string[] ConfinedCanvases = { "Canvas_HUD", "Canvas_Binoculars" };

		private static GameObject _clone;
		private static GUIManager _cloneGui;
		private static GUIManager _p1Gui;
		/// <summary>
		/// Candidates and CandidateP1 are parallel lists. An entry is only ever added or removed in
		/// both at the same index.
		/// </summary>
		private static readonly List<FieldInfo> Candidates = new List<FieldInfo>();

		/// <summary>
		/// Player 1's value of the singleton at the same index as <see cref="Candidates"/>.
		/// </summary>
		private static readonly List<object> CandidateP1 = new List<object>();
		private static readonly List<Transform> Viewports = new List<Transform>();

		/// <summary>
		/// Objects whose layer was changed, with the layer to give back.
		/// </summary>
		private static readonly List<KeyValuePair<GameObject, int>> MovedLayers = new List<KeyValuePair<GameObject, int>>();

		/// <summary>
		/// Copies of camera effects made for player 2.
		/// </summary>
		private static readonly List<GameObject> EffectTwins = new List<GameObject>();
		private static bool _pauseRequested;

		/// <summary>
		/// Frames left during which the singletons are checked again after building.
		/// </summary>
		private static int _settleFrames;
		private static float _nextBars;

		/// <summary>
		/// The name tags set up for each player, so they can be hidden again when the clone goes.
		/// </summary>
		private static IsLookedAt _p1Tag;
		private static IsLookedAt _p2Tag;
		private static bool _tagsDone;

		/// <summary>
		/// Both cameras' data and the volume masks they had before, to give back.
		/// </summary>
		private static UniversalAdditionalCameraData _p1CamData;
		private static UniversalAdditionalCameraData _p2CamData;
		private static LayerMask _p1Mask;
		private static LayerMask _p2Mask;

		/// <summary>
		/// The clone's GUIManager, or null while there is none.
		/// </summary>
		public static GUIManager CloneGui => _cloneGui;

		/// <summary>
		/// The cast makes this a reference comparison rather than Unity's overloaded equality.
		/// </summary>
		public static bool IsClone(GUIManager g) => _cloneGui != null && (object)g == _cloneGui;

		/// <summary>
		/// Player 2's pause button opens player 1's menu.
		/// </summary>
		public static void RequestPause()
		{
			if (!P2Passport.EatsPause) _pauseRequested = true;
		}

		public static void Tick()
		{
			if (!Plugin.P2HudEnabled.Value) return;
			if (SplitManager.P2Character == null) return;
			var player1Gui = GUIManager.instance;
			if (player1Gui == null) return;

			if (_clone == null)
			{
				if (Character.localCharacter == null || Interaction.instance == null) return;
				try
				{
					Build(player1Gui);
				}
				catch (Exception ex)
				{
					Plugin.Log.LogError("Could not build player 2's HUD: " + ex);
					// The option is switched off so the build is not retried every frame.
					Destroy();
					Plugin.P2HudEnabled.Value = false;
				}

				// Per-frame work starts on the next Tick after a successful build.
				return;
			}

			if (_settleFrames > 0)
			{
				_settleFrames--;
				FixSingletons();
			}
			else if (!_tagsDone)
			{
				try { SetupNameTags(); } catch (Exception ex) { Plugin.Log.LogWarning("Name tags could not be set up: " + ex); }
			}

			// Both stamina bars are refreshed a few times a second, the clone's within player 2's context.
			if (Time.unscaledTime >= _nextBars)
			{
				// The unscaled clock keeps the refresh going while time scale is zero. It runs
				// every 0.25 s, four times a second.
				_nextBars = Time.unscaledTime + 0.25f;
				try
				{
					if (_p1Gui != null && _p1Gui.bar != null && _p1Gui.bar.afflictions != null) _p1Gui.bar.ChangeBar();
					// Exit runs only if Enter succeeded, and the finally block ensures it runs
					// even if ChangeBar throws.
					if (_cloneGui != null && _cloneGui.bar != null && _cloneGui.bar.afflictions != null && SplitContext.Enter())
					{
						if (_cloneGui.bar.afflictions.Length == 0)
							_cloneGui.bar.afflictions = _cloneGui.bar.transform.parent.GetComponentsInChildren<BarAffliction>(true);
						try { _cloneGui.bar.ChangeBar(); } finally { SplitContext.Exit(); }
					}
				}
				catch (Exception ex) { Plugin.Log.LogWarning("Stamina bar refresh: " + ex.Message); }
			}

			if (_pauseRequested)
			{
				// The flag is cleared before the checks, so a request made during loading, the
				// wheel, the end screen or an open menu is dropped, not deferred.
				_pauseRequested = false;
				if (_p1Gui != null && !_p1Gui.pauseMenu.activeSelf && !LoadingScreenHandler.loading && !_p1Gui.wheelActive && !_p1Gui.endScreen.isOpen)
					_p1Gui.pauseMenu.SetActive(true);
			}
		}

		private static void Build(GUIManager p1)
		{
			_p1Gui = p1;

			var holder = new GameObject("SplitScreen HUD holder");
			holder.SetActive(false); // inactive instantiation does not run Awake, so the clone does not insert itself into GUIManager
			_clone = UnityEngine.Object.Instantiate(p1.gameObject, holder.transform);
			_clone.name = "SplitScreen P2 GUIManager";
			_cloneGui = _clone.GetComponent<GUIManager>();
			_cloneGui.character = null;

			// Without per-player screen effects the clone's volumes are switched off.
			bool twinned = false;
			try { twinned = SetupEffects(); }
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("Per-player screen effects could not be set up: " + ex);
				// This gives back any layers, copies and masks changed before the failure. The
				// clone's volumes are then switched off below.
				RestoreEffects();
			}
			if (!twinned)
				foreach (var v in _clone.GetComponentsInChildren<Volume>(true)) v.enabled = false;

			// The clone must not play its own copies of sounds.
			foreach (var a in _clone.GetComponentsInChildren<AudioSource>(true)) a.mute = true;

			SnapshotSingletons(); // must run while the clone is still under its inactive holder

			// Reparented within player 2's context.
			bool entered = SplitContext.Enter();
			try { _clone.transform.SetParent(null, false); }
			finally { if (entered) SplitContext.Exit(); }
			UnityEngine.Object.Destroy(holder);
			// Start and later frames may still point statics at the clone, so the check repeats
			// for ten more frames.
			FixSingletons();
			_settleFrames = 10;
			SplitExtras.AddRoot(_clone);

			// Top/bottom by default: player 1 gets the upper half and the clone the lower half.
			// Side by side: player 1 gets the left half and the clone the right half.
			bool sideBySide = Plugin.SideBySide.Value;
			Confine(p1.transform,
				sideBySide ? new Vector2(0f, 0f) : new Vector2(0f, 0.5f),
				sideBySide ? new Vector2(0.5f, 1f) : new Vector2(1f, 1f));
			Confine(_clone.transform,
				sideBySide ? new Vector2(0.5f, 0f) : new Vector2(0f, 0f),
				sideBySide ? new Vector2(1f, 1f) : new Vector2(1f, 0.5f));
			Plugin.Log.LogInfo("Player 2 has their own HUD.");
		}

		/// <summary>
		/// Whether the tag is player 1's, the one shown by the clone's name display.
		/// </summary>
		public static bool TagRunsAsP2(IsLookedAt tag) => (object)tag == _p1Tag;

		/// <summary>
		/// Sets up each player's name tag on the other player's name display.
		/// </summary>
		private static void SetupNameTags()
		{
			// This is set first, so an attempt that returns early or throws is not repeated.
			_tagsDone = true;
			var me = Character.localCharacter;
			var p2 = SplitManager.P2Character;
			if (me == null || p2 == null || _cloneGui == null || _p1Gui == null) return;
			var p1Tag = me.GetComponentInChildren<IsLookedAt>(true);
			var p2Tag = p2.GetComponentInChildren<IsLookedAt>(true);
			var p1Ui = _p1Gui.playerNames;
			var p2Ui = _cloneGui.playerNames;
			if (p1Tag == null || p2Tag == null || p1Ui == null || p2Ui == null) return;
			if (!p1Ui.isActiveAndEnabled || !p2Ui.isActiveAndEnabled) return;

			// Only an inactive tag is set up. Player 1's display shows player 2's tag, and the
			// clone's display shows player 1's. The tag is remembered so that Destroy hides only
			// what was turned on here.
			if (!p2Tag.gameObject.activeSelf)
			{
				p1Ui.Init(p2Tag.characterInteractible, r => p2Tag.index = r);
				_p2Tag = p2Tag;
				p2Tag.gameObject.SetActive(true);
			}

			if (!p1Tag.gameObject.activeSelf)
			{
				p2Ui.Init(p1Tag.characterInteractible, r => p1Tag.index = r);
				_p1Tag = p1Tag;
				p1Tag.gameObject.SetActive(true);
			}

			Plugin.Log.LogInfo("Name tags are shown per player.");
		}

		/// <summary>
		/// Gives player 2's camera its own screen effects: the clone's volumes and copies of the pass-out and fall
		/// effects go on a layer only player 2's camera reads. Returns whether it did.
		/// </summary>
		private static bool SetupEffects()
		{
			// Two free layers: one for player 1's effects and one for player 2's.
			int p1Layer = -1, p2Layer = -1;
			// The search goes from 31 down to 8, skipping the built-in layers 0 to 7, and takes
			// unnamed layers as free. If 31 and 30 are unnamed, player 1 gets 31 and player 2 gets
			// 30.
			for (int i = 31; i >= 8 && p2Layer < 0; i--)
			{
				if (!string.IsNullOrEmpty(LayerMask.LayerToName(i))) continue;
				if (p1Layer < 0) p1Layer = i;
				else p2Layer = i;
			}
			var cam = MainCamera.instance;
			if (p2Layer < 0 || cam == null || cam.cam == null || SplitManager.P2Cam == null) return false;

			_p1CamData = cam.cam.GetUniversalAdditionalCameraData();
			_p2CamData = SplitManager.P2Cam.GetUniversalAdditionalCameraData();
			if (_p1CamData == null || _p2CamData == null) return false;
			// Saved before anything changes, so RestoreEffects after a failure puts back the real masks.
			_p1Mask = _p1CamData.volumeLayerMask;
			_p2Mask = _p2CamData.volumeLayerMask;

			foreach (var v in _p1Gui.GetComponentsInChildren<Volume>(true)) Move(v.gameObject, p1Layer);
			// Layers are set directly, without recording them, because these objects are destroyed
			// along with the clone.
			foreach (var v in _clone.GetComponentsInChildren<Volume>(true)) v.gameObject.layer = p2Layer;
			foreach (var post in UnityEngine.Object.FindObjectsByType<PassOutPost>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Twin(post.gameObject, p1Layer, p2Layer);
			foreach (var fall in UnityEngine.Object.FindObjectsByType<FallPost>(FindObjectsInactive.Include, FindObjectsSortMode.None)) Twin(fall.gameObject, p1Layer, p2Layer);

			// Each camera keeps its mask, gains its own layer and loses the other player's.
			_p1CamData.volumeLayerMask = (_p1Mask | (1 << p1Layer)) & ~(1 << p2Layer);
			_p2CamData.volumeLayerMask = (_p2Mask | (1 << p2Layer)) & ~(1 << p1Layer);

			Plugin.Log.LogInfo($"Screen effects are per player (layers {p1Layer}/{p2Layer}, {MovedLayers.Count} volumes, {EffectTwins.Count} copies).");
			return true;
		}

		/// <summary>
		/// Gives an object a layer of its own, remembering the one to give it back.
		/// </summary>
		private static void Move(GameObject go, int layer)
		{
			MovedLayers.Add(new KeyValuePair<GameObject, int>(go, go.layer));
			go.layer = layer;
		}

		/// <summary>
		/// Copies a camera effect onto player 2's layer and moves the original onto player 1's.
		/// </summary>
		private static void Twin(GameObject original, int originalLayer, int twinLayer)
		{
			// Player 2's own objects get no copy, and neither do copies already made.
			if (SplitManager.IsP2(original.transform) || EffectTwins.Contains(original)) return;
			var twin = UnityEngine.Object.Instantiate(original);
			twin.name = "SplitScreen P2 " + original.name;
			twin.layer = twinLayer;
			// The copy starts with no weight.
			var tv = twin.GetComponent<Volume>();
			if (tv != null) tv.weight = 0f;
			EffectTwins.Add(twin);
			SplitExtras.AddRoot(twin);
			Move(original, originalLayer);
		}

		private static void RestoreEffects()
		{
			foreach (var e in MovedLayers)
				if (e.Key != null) e.Key.layer = e.Value;
			MovedLayers.Clear();
			foreach (var g in EffectTwins)
			{
				if (g == null) continue;
				SplitExtras.RemoveRoot(g);
				UnityEngine.Object.Destroy(g);
			}
			EffectTwins.Clear();
			if (_p1CamData != null) _p1CamData.volumeLayerMask = _p1Mask;
			if (_p2CamData != null) _p2CamData.volumeLayerMask = _p2Mask;
			_p1CamData = _p2CamData = null;
		}

		/// <summary>
		/// Records every writable static component field of the clone's script types outside the Unity namespaces,
		/// together with its current value, which is player 1's.
		/// </summary>
		private static void SnapshotSingletons()
		{
			Candidates.Clear();
			CandidateP1.Clear();
			var done = new HashSet<Type>();
			foreach (var mb in _clone.GetComponentsInChildren<MonoBehaviour>(true))
			{
				if (mb == null) continue;
				// Each class in the chain from the component's type up to MonoBehaviour is visited
				// once. The done set skips types already seen through another component or a
				// shared base.
				for (var type = mb.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
				{
					// Static fields of an open generic type cannot be read.
					if (!done.Add(type) || type.ContainsGenericParameters) continue;
					if (type.Namespace != null && type.Namespace.StartsWith("UnityEngine")) continue;
					foreach (var f in type.GetFields(StaticAll))
					{
						// Constants and readonly fields cannot be assigned, so they could never be
						// given back.
						if (f.IsLiteral || f.IsInitOnly) continue;
						if (!typeof(Component).IsAssignableFrom(f.FieldType)) continue;
						try
						{
							// The value is read before the field is added. If GetValue throws,
							// neither list grows and the indices stay aligned.
							CandidateP1.Add(f.GetValue(null));
							Candidates.Add(f);
						}
						catch { }
					}
				}
			}
		}

		/// <summary>
		/// Gives back player 1's value to any recorded singleton that now points into the clone, and registers the swap.
		/// </summary>
		private static void FixSingletons()
		{
			if (_clone == null) return;
			var root = _clone.transform;
			// The loop runs backwards so that RemoveAt does not shift entries not yet checked. A
			// fixed field is dropped, so it is swapped only once.
			for (int i = Candidates.Count - 1; i >= 0; i--)
			{
				// This is a Unity null check, so a destroyed component is skipped. Only values
				// whose root is the clone are given back.
				if (!(Candidates[i].GetValue(null) is Component c) || c == null || c.transform.root != root) continue;
				Candidates[i].SetValue(null, CandidateP1[i]);
				SplitExtras.RegisterSwap(Candidates[i], c);
				Plugin.Log.LogInfo("Per-player singleton: " + Candidates[i].DeclaringType.Name + "." + Candidates[i].Name);
				Candidates.RemoveAt(i);
				CandidateP1.RemoveAt(i);
			}
		}

		/// <summary>
		/// Puts a viewport with the given anchors and zero offsets under each confined canvas and moves the canvas's children into it.
		/// </summary>
		private static void Confine(Transform gui, Vector2 min, Vector2 max)
		{
			foreach (var name in ConfinedCanvases)
			{
				var canvas = gui.Find(name);
				if (canvas == null) continue;
				var viewport = new GameObject("SplitScreen Viewport", typeof(RectTransform)) { layer = canvas.gameObject.layer };
				var rt = (RectTransform)viewport.transform;
				rt.SetParent(canvas, false);
				rt.anchorMin = min;
				rt.anchorMax = max;
				// With zero offsets the viewport fills exactly the anchored fraction. The top
				// half, for example, spans anchors (0,0.5) to (1,1).
				rt.offsetMin = Vector2.zero;
				rt.offsetMax = Vector2.zero;
				var children = new List<Transform>();
				// The children are copied to a list first, because reparenting while enumerating
				// would change the collection.
				foreach (Transform child in canvas) if (child != rt) children.Add(child);
				foreach (var child in children) child.SetParent(rt, false);
				Viewports.Add(rt);
			}
		}

		private static void Unconfine()
		{
			foreach (var viewport in Viewports)
			{
				if (viewport == null) continue;
				var parent = viewport.parent;
				var children = new List<Transform>();
				foreach (Transform child in viewport) children.Add(child);
				foreach (var child in children) child.SetParent(parent, false);
				// The children have already been moved out, so only the empty viewport is
				// destroyed.
				UnityEngine.Object.Destroy(viewport.gameObject);
			}
			Viewports.Clear();
		}

		public static void Destroy()
		{
			Unconfine();
			RestoreEffects();
			if (_p1Tag != null) _p1Tag.gameObject.SetActive(false);
			// Player 2's tag is only touched while player 2's character still exists.
			if (_p2Tag != null && SplitManager.P2Character != null) _p2Tag.gameObject.SetActive(false);
			_p1Tag = null; _p2Tag = null; _tagsDone = false;
			if (_clone != null)
			{
				var root = _clone.transform;
				// This drops swaps whose component sits in the clone or has already been
				// destroyed.
				SplitExtras.UnregisterSwaps(v => v is Component c && (c == null || c.transform.root == root));
				SplitExtras.RemoveRoot(_clone);
				UnityEngine.Object.Destroy(_clone);
			}
			// Clearing these lets the next Tick build a fresh clone.
			_clone = null;
			_cloneGui = null;
			_p1Gui = null;
			_pauseRequested = false;
			Candidates.Clear();
			CandidateP1.Clear();
		}
	}
}
