// Stand-in for UnityEngine.InputSystem.Controls (Unity.InputSystem): KeyControl and Vector2Control.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>One key: held (isPressed) and went down this frame (wasPressedThisFrame); the keyboard sets both.</summary>
    public class KeyControl
    {
        internal KeyControl()
        {
        }

        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }

    /// <summary>A two-axis value the device reports for the current frame.</summary>
    public class Vector2Control
    {
        Vector2 value;

        public Vector2 ReadValue()
        {
            return value;
        }

        /// <summary>Stand-in only: the value for this frame (the mouse clears it at the end of the frame).</summary>
        public void Set(Vector2 v)
        {
            value = v;
        }
    }
}
