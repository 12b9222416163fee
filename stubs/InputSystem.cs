/*
 * STAND-IN for Unity's Input System (UnityEngine.InputSystem), which no registry serves. A host
 * presses and releases the keys and the mouse button that the mod reads by setting isPressed; a
 * press counts as wasPressedThisFrame until the end of the frame it happened in.
 */
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new();
        public readonly KeyControl eKey = new(), rKey = new(), cKey = new();
    }

    public class Mouse
    {
        public static Mouse current { get; } = new();
        public readonly ButtonControl leftButton = new();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private static readonly List<ButtonControl> All = new();
        private bool pressed;

        public ButtonControl() { All.Add(this); }

        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        public bool isPressed
        {
            get => pressed;
            set
            {
                if (value == pressed) return;
                pressed = value;
                if (value) wasPressedThisFrame = true; else wasReleasedThisFrame = true;
            }
        }

        internal static void EndFrame()
        {
            foreach (ButtonControl b in All) b.wasPressedThisFrame = b.wasReleasedThisFrame = false;
        }
    }

    public class KeyControl : ButtonControl { }
}
