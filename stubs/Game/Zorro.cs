// Stand-in for the game's own types: the Zorro.* helpers (singletons, optional values, controller support) and HelperFunctions.
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zorro.Core
{
    // A scene object that is the one of its kind; Instance is set when it wakes.
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() => Instance = (T)this;
    }

    // A data asset that is the one of its kind, made on first use.
    public class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        private static T instance;

        public static T Instance => instance ? instance : instance = CreateInstance<T>();
    }

    // A value that may be missing.
    public struct Optionable<T>
    {
        public bool IsSome { get; private set; }
        public T Value { get; private set; }

        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };
        public override string ToString() => IsSome ? Value.ToString() : "None";
    }
}

namespace Zorro.Core.CLI
{
    // Marks a method the game's console can run.
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class ConsoleCommandAttribute : System.Attribute { }
}

namespace Zorro.ControllerSupport
{
    public enum InputScheme { KeyboardMouse, Gamepad }

    // Holds the game's PlayerInput and tells which kind of device was used last.
    public class InputHandler : MonoBehaviour
    {
        public PlayerInput PlayerInput;

        public static InputScheme GetCurrentUsedInputScheme()
        {
            var handler = FindAnyObjectByType<InputHandler>();
            return handler && handler.PlayerInput && handler.PlayerInput.currentControlScheme == "Gamepad"
                ? InputScheme.Gamepad : InputScheme.KeyboardMouse;
        }
    }
}

// Shared helpers: the game's physics layers and line checks against them.
public static class HelperFunctions
{
    public enum LayerType { AllPhysical, TerrainMap }

    public static LayerMask ToLayerMask(this LayerType layerType) =>
        layerType == LayerType.TerrainMap ? LayerMask.GetMask("Terrain", "Map") : -1;

    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f,
        QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Physics.Linecast(from, to, out RaycastHit hit, layerType.ToLayerMask(), triggerInteraction);
        return hit;
    }
}
