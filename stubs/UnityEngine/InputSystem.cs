// Stand-in for Unity's Input System package (UnityEngine.InputSystem): devices and their controls. No device is attached
// until the host adds one; the host then sets control states between frames.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        internal static readonly List<InputDevice> devices = new List<InputDevice>();
        /// <summary>Attaches a device; it becomes its kind's current device.</summary>
        public static T AddDevice<T>() where T : InputDevice, new() { var device = new T(); devices.Add(device); device.MakeCurrent(); return device; }
        /// <summary>Host hook: presses or releases a button; a press shows as wasPressedThisFrame in the next frame.</summary>
        public static void SetPressed(ButtonControl control, bool pressed)
        {
            if (control.isPressed == pressed) return;
            control.isPressed = pressed;
            if (pressed) control.pressedFrame = Time.frameCount + 1;
        }
        /// <summary>Host hook: sets a stick, position or scroll value.</summary>
        public static void Set(Vector2Control control, Vector2 value) => control.value = value;
    }

    public abstract class InputControl { }
    public class ButtonControl : InputControl
    {
        internal int pressedFrame = -1;
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame => isPressed && pressedFrame == Time.frameCount;
    }
    public sealed class KeyControl : ButtonControl { }
    public class Vector2Control : InputControl
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
    public sealed class StickControl : Vector2Control { }
    public sealed class DpadControl : Vector2Control { }

    public abstract class InputDevice { internal abstract void MakeCurrent(); }

    /// <summary>
    /// Only these keys exist here; the package's Keyboard has a control for every key.
    /// </summary>
    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }
        internal override void MakeCurrent() => current = this;
        public KeyControl backspaceKey { get; } = new KeyControl();
        public KeyControl upArrowKey { get; } = new KeyControl();
        public KeyControl downArrowKey { get; } = new KeyControl();
        public KeyControl pageUpKey { get; } = new KeyControl();
        public KeyControl pageDownKey { get; } = new KeyControl();
        public KeyControl homeKey { get; } = new KeyControl();
        public KeyControl endKey { get; } = new KeyControl();
        public KeyControl eKey { get; } = new KeyControl();
        public KeyControl qKey { get; } = new KeyControl();
        public KeyControl f5Key { get; } = new KeyControl();
        public KeyControl f7Key { get; } = new KeyControl();
        public KeyControl f8Key { get; } = new KeyControl();
        public KeyControl f9Key { get; } = new KeyControl();
        public KeyControl f10Key { get; } = new KeyControl();
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; private set; }
        internal override void MakeCurrent() => current = this;
        public ButtonControl leftButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }
        public static IReadOnlyList<Gamepad> all => InputSystem.devices.OfType<Gamepad>().ToArray();
        internal override void MakeCurrent() => current = this;
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public DpadControl dpad { get; } = new DpadControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
    }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }
    /// <summary>
    /// Only the callback context exists here; the package's InputAction also has bindings, Enable
    /// and Disable, and started, performed and canceled events.
    /// </summary>
    public sealed class InputAction
    {
        /// <summary>What an action's callbacks receive.</summary>
        public struct CallbackContext
        {
            /// <summary>Host hook: a context in the given phase, as the action would report it.</summary>
            public CallbackContext(InputActionPhase phase) { this.phase = phase; }
            public InputActionPhase phase { get; }
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
        }
    }
}
