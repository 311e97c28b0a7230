// Stand-in for Unity's Input System actions (InputActionAsset, InputActionMap, InputAction, the
// setup extensions that build them) and the PlayerInput component. An action's controls are the
// controls its binding paths ("<Gamepad>/leftStick", "<Keyboard>/escape") name on the asset's
// devices when those are set, else on every added device.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputActionAsset : ScriptableObject
    {
        internal List<InputActionMap> maps = new List<InputActionMap>();

        public ReadOnlyArray<InputDevice>? devices { get; set; }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var m = maps.FirstOrDefault(x => Same(x.name, nameOrId) || Guid.TryParse(nameOrId, out var g) && x.id == g);
            if (m == null && throwIfNotFound) throw new ArgumentException("No action map '" + nameOrId + "' in " + name);
            return m;
        }

        // "Action", "Map/Action" or an id.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction a;
            int slash = actionNameOrId.IndexOf('/');
            if (Guid.TryParse(actionNameOrId, out var g)) a = FindAction(g);
            else if (slash >= 0) a = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else a = maps.SelectMany(m => m.list).FirstOrDefault(x => Same(x.name, actionNameOrId));
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in " + name);
            return a;
        }

        public InputAction FindAction(Guid id) => maps.SelectMany(m => m.list).FirstOrDefault(x => x.id == id);

        internal bool on;
        public bool enabled => on;
        public void Enable() { on = true; foreach (var m in maps) m.Enable(); }
        public void Disable() { on = false; foreach (var m in maps) m.Disable(); }

        // Instantiate copies the maps and actions with their names, ids and bindings; the copy's
        // actions start disabled.
        protected internal override Object CloneObject()
        {
            var c = (InputActionAsset)base.CloneObject();
            c.on = false;
            c.maps = maps.Select(m => m.CopyFor(c)).ToList();
            return c;
        }

        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> list = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        public Guid id { get; internal set; } = Guid.NewGuid();
        public InputActionAsset asset { get; internal set; }
        public ReadOnlyArray<InputAction> actions => list.ToArray();
        internal bool on;
        public bool enabled => on;

        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            var a = list.FirstOrDefault(x => InputActionAsset.Same(x.name, nameOrId) || Guid.TryParse(nameOrId, out var g) && x.id == g);
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + nameOrId + "' in " + name);
            return a;
        }

        public void Enable() { on = true; foreach (var a in list) a.Enable(); }
        public void Disable() { on = false; foreach (var a in list) a.Disable(); }

        internal InputActionMap CopyFor(InputActionAsset owner)
        {
            var m = new InputActionMap(name) { id = id, asset = owner };
            foreach (var a in list) m.list.Add(new InputAction(a.name) { id = a.id, actionMap = m, paths = a.paths.ToList() });
            return m;
        }

        public override string ToString() => (asset ? asset.name + ":" : "") + name;
    }

    public sealed class InputAction
    {
        internal List<string> paths = new List<string>();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) paths.Add(binding);
        }

        public string name { get; }
        public Guid id { get; internal set; } = Guid.NewGuid();
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }

        // The bound controls on the devices this action listens to.
        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                var from = actionMap?.asset?.devices is { } d ? d.Where(x => x != null && x.added) : InputSystem.devices;
                return paths.SelectMany(p => from.SelectMany(dev => Resolve(dev, p))).Distinct().ToArray();
            }
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        // The value of the most actuated bound control; a stick read as a float gives its length.
        public TValue ReadValue<TValue>() where TValue : struct
        {
            var c = enabled ? controls.OrderByDescending(x => x.Actuation()).FirstOrDefault() : null;
            object v = c is InputControl<Vector2> v2 ? v2.ReadValue() : c is InputControl<float> f ? f.ReadValue() : (object)null;
            if (v is TValue t) return t;
            // Unity throws InvalidOperationException when the type asked for does not match the
            // control's value type. This stub instead gives a Vector2's length when a float is
            // asked for, and puts a float on x when a Vector2 is asked for. A mismatch that would
            // throw in the game therefore reads a value here.
            if (typeof(TValue) == typeof(float) && v is Vector2 vec) return (TValue)(object)vec.magnitude;
            if (typeof(TValue) == typeof(Vector2) && v is float x) return (TValue)(object)new Vector2(x, 0f);
            return default;
        }

        public bool IsPressed() => enabled && controls.Any(c => c.Actuation() >= 0.5f);
        public bool WasPressedThisFrame() => enabled && controls.Any(c => c.pressedFrame == Time.frameCount);

        // A path is "<Layout>/control/child..." or "/deviceName/control/...".
        static IEnumerable<InputControl> Resolve(InputDevice device, string path)
        {
            var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) yield break;
            var head = parts[0];
            bool match = head.StartsWith("<") && head.EndsWith(">")
                ? IsLayout(device.GetType(), head.Substring(1, head.Length - 2))
                : InputActionAsset.Same(head, device.name);
            if (!match) yield break;
            InputControl c = device;
            for (int i = 1; i < parts.Length && c != null; i++) c = c.Child(parts[i]);
            if (c != null && c != device) yield return c;
        }

        static bool IsLayout(Type t, string layout)
        {
            for (; t != null && t != typeof(InputControl); t = t.BaseType) if (InputActionAsset.Same(t.Name, layout)) return true;
            return false;
        }

        public override string ToString() => (actionMap != null ? actionMap.name + "/" : "") + name + "[" + string.Join(",", paths) + "]";
    }

    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var m = new InputActionMap(name) { asset = asset };
            asset.maps.Add(m);
            if (asset.enabled) m.Enable();
            return m;
        }

        public static InputAction AddAction(this InputActionMap map, string name, string binding = null)
        {
            var a = new InputAction(name, binding) { actionMap = map };
            map.list.Add(a);
            // Unity throws InvalidOperationException when an action is added to a map that is
            // enabled. This stub adds the action and enables it along with the map.
            if (map.enabled) a.Enable();
            return a;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        /// <summary>
        /// This flag is kept but never read. Unlike Unity, this stub has no automatic scheme
        /// switching for it to stop, since schemes change here only through
        /// SwitchCurrentControlScheme.
        /// </summary>
        public bool neverAutoSwitchControlSchemes { get; set; }
        public string currentControlScheme { get; private set; }
        public ReadOnlyArray<InputDevice> devices { get; private set; }

        public bool SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            currentControlScheme = controlScheme;
            this.devices = devices;
            return true;
        }
    }
}
