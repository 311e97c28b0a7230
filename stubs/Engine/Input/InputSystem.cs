// Stand-in for Unity's Input System entry points: InputSystem (devices, state events applied at
// the next frame, the project-wide actions, settings), InputSettings and ReadOnlyArray.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly List<InputDevice> list = new List<InputDevice>();
        static readonly List<(InputDevice device, object state)> queue = new List<(InputDevice, object)>();
        static InputActionAsset projectActions;

        static InputSystem()
        {
            settings = ScriptableObject.CreateInstance<InputSettings>();
            EngineLoop.BeforeUpdate += Update;
            AddDevice<Keyboard>();
        }

        internal static void Init() { }

        public static InputSettings settings { get; set; }
        public static ReadOnlyArray<InputDevice> devices => list.ToArray();

        // The project-wide actions; the asset set here is enabled, the one it replaces disabled.
        public static InputActionAsset actions
        {
            get => projectActions;
            set
            {
                if (ReferenceEquals(value, projectActions)) return;
                if (projectActions) projectActions.Disable();
                projectActions = value;
                if (value) value.Enable();
            }
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            var d = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            var baseName = string.IsNullOrEmpty(name) ? typeof(TDevice).Name : name;
            var unique = baseName;
            for (int i = 1; list.Any(x => string.Equals(x.name, unique, StringComparison.OrdinalIgnoreCase)); i++) unique = baseName + i;
            d.Setup(unique, null);
            d.added = true;
            list.Add(d);
            d.OnAdded();
            return d;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !device.added) return;
            device.added = false;
            list.Remove(device);
            queue.RemoveAll(e => e.device == device);
            device.OnRemoved();
        }

        // A disabled device is reset and takes no state until it is enabled again.
        public static void DisableDevice(InputDevice device)
        {
            if (!device.enabled) return;
            device.enabled = false;
            queue.RemoveAll(e => e.device == device);
            device.Apply(Activator.CreateInstance(device.StateType));
            device.Forget();
        }

        public static void EnableDevice(InputDevice device) => device.enabled = true;

        // The state reaches the device at the start of the next frame (Update).
        public static void QueueStateEvent<TState>(InputDevice device, TState state) where TState : struct
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException("Device '" + device.name + "' has not been added");
            if (device.StateType != typeof(TState)) throw new ArgumentException(typeof(TState).Name + " is not the state of " + device.GetType().Name);
            queue.Add((device, state));
        }

        // Applies the queued state events in order and records which controls were pressed this
        // frame (Time.frameCount). Runs at the start of each frame.
        public static void Update()
        {
            var events = queue.ToList();
            queue.Clear();
            foreach (var (device, state) in events)
            {
                if (!device.added || !device.enabled) continue;
                device.Apply(state);
                device.Track(Time.frameCount);
                device.MakeCurrent();
            }
        }
    }

    public class InputSettings : ScriptableObject
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, ResetAndDisableAllDevices, IgnoreFocus }
        /// <summary>
        /// Only stored in this stub, and nothing here reads it, so losing focus resets and disables
        /// no device; in Unity this setting decides which devices are reset and disabled when the
        /// application loses focus.
        /// </summary>
        public BackgroundBehavior backgroundBehavior { get; set; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;

        public ReadOnlyArray(TValue[] array) { this.array = array; }

        public int Count => array?.Length ?? 0;
        public TValue this[int index] => Count > index && index >= 0 ? array[index] : throw new ArgumentOutOfRangeException(nameof(index));
        public TValue[] ToArray() => array == null ? new TValue[0] : (TValue[])array.Clone();
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
    }
}
