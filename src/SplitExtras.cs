using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PeakSplitScreen
{
    /// <summary>
    /// Extra setup for the game systems player 2 touches on its own.
    ///
    /// Roots: hierarchies registered here are treated as belonging to player 2, as is the root of the item
    /// player 2 is currently holding.
    ///
    /// Swaps: game statics that point at player 1 are set to player 2's values by EnterSwaps and put back by
    /// ExitSwaps.
    /// </summary>
    internal static class SplitExtras
    {
        private static readonly List<Transform> Roots = new List<Transform>();

        /// <summary>Player 2's Interaction.</summary>
        public static Interaction P2Interaction;

        /// <summary>The root of the item P2 is holding.</summary>
        private static Transform _heldRoot;

        private static Item _held;

        // Game statics that point at P1, with the value P2 should see in each.
        private static readonly List<FieldInfo> SwapFields = new List<FieldInfo>();
        private static readonly List<object> SwapP2 = new List<object>();
        private static object[] _swapSaved = new object[0];
        // Stands in _swapSaved for a saved value that was null, since null there means 'not applied'.
        private static readonly object SavedNull = new object();

        public static bool IsExtraRoot(Transform root)
        {
            if (ReferenceEquals(root, _heldRoot)) return true;
            // ReferenceEquals skips Unity's destroyed-object check, so a destroyed root still
            // matches by identity.
            for (int i = 0; i < Roots.Count; i++) if (ReferenceEquals(root, Roots[i])) return true;
            return false;
        }

        public static void AddRoot(GameObject go)
        {
            Roots.Add(go.transform.root);
            Patches.PatchContextFor(go);
        }

        public static void RemoveRoot(GameObject go)
        {
            if (go != null) Roots.Remove(go.transform.root);
            // Unity's == treats destroyed transforms as null, so this drops roots whose objects
            // are gone.
            Roots.RemoveAll(t => t == null);
        }

        public static void RegisterSwap(FieldInfo field, object p2Value)
        {
            // Registering the same field again replaces its P2 value instead of adding a second
            // entry.
            for (int i = 0; i < SwapFields.Count; i++)
                if (SwapFields[i] == field) { SwapP2[i] = p2Value; return; }
            SwapFields.Add(field);
            SwapP2.Add(p2Value);
            // Resizing clears the saved values, so registering or unregistering between EnterSwaps
            // and ExitSwaps loses their restore.
            _swapSaved = new object[SwapFields.Count];
        }

        public static void UnregisterSwaps(Predicate<object> match)
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = SwapFields.Count - 1; i >= 0; i--)
                if (match(SwapP2[i])) { SwapFields.RemoveAt(i); SwapP2.RemoveAt(i); }
            _swapSaved = new object[SwapFields.Count];
        }

        /// <summary>
        /// Saves each registered static and sets it to P2's value.
        /// </summary>
        public static void EnterSwaps()
        {
            for (int i = 0; i < SwapFields.Count; i++)
            {
                object p2 = SwapP2[i];
                _swapSaved[i] = SwapFields[i].GetValue(null) ?? SavedNull;
                // A destroyed P2 object is not applied; the static keeps its current value.
                if (p2 is UnityEngine.Object uo && uo == null) _swapSaved[i] = null;
                else SwapFields[i].SetValue(null, p2);
            }
        }

        public static void ExitSwaps()
        {
            for (int i = 0; i < SwapFields.Count; i++)
                if (_swapSaved[i] != null) { SwapFields[i].SetValue(null, _swapSaved[i] == SavedNull ? null : _swapSaved[i]); _swapSaved[i] = null; }
        }

        public static void Tick()
        {
            EnsureInteraction();
            TrackHeldItem();
            P2Hud.Tick();
        }

        private static void EnsureInteraction()
        {
            if (P2Interaction != null) return;
            Interaction p1 = Interaction.instance;
            if (p1 == null) return;  // still waiting for P1's character

            GameObject go = new GameObject("SplitScreen P2 Interaction");
            // Inactive while the component is set up; Interaction.instance is restored after activation.
            go.SetActive(false);
            P2Interaction = go.AddComponent<Interaction>();
            P2Interaction.distance = p1.distance;
            P2Interaction.area = p1.area;
            P2Interaction.maxCharacterInteractAngle = p1.maxCharacterInteractAngle;

            AddRoot(go);
            RegisterSwap(typeof(Interaction).GetField("instance",
                BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public), P2Interaction);

            go.SetActive(true);
            // Restores P1 in the static so that EnterSwaps saves P1's value and ExitSwaps puts it
            // back.
            Interaction.instance = p1;
            Plugin.Log.LogInfo("Player 2 can now interact with the world.");
        }

        private static void TrackHeldItem()
        {
            Character c = SplitManager.P2Character;
            Item now = c != null && c.data != null ? c.data.currentItem : null;
            // Context patching reruns only when P2 switches to a different item.
            if (ReferenceEquals(now, _held)) return;
            _held = now;

            if (now == null) { _heldRoot = null; return; }

            _heldRoot = now.transform.root;
            Patches.PatchContextFor(now.gameObject);
        }

        /// <summary>P2 was lost.</summary>
        public static void OnP2Lost()
        {
            P2Hud.Destroy();
            _held = null;
            _heldRoot = null;
            if (P2Interaction != null) { RemoveRoot(P2Interaction.gameObject); UnityEngine.Object.Destroy(P2Interaction.gameObject); }
            // This runs before P2Interaction is nulled so the match still finds its entry. Destroy
            // only takes effect at the end of the frame, so the reference still matches.
            UnregisterSwaps(v => ReferenceEquals(v, P2Interaction));
            P2Interaction = null;
            Roots.RemoveAll(t => t == null);
        }
    }
}
