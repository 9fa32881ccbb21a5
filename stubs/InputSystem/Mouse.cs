// Stand-in for UnityEngine.InputSystem (Unity.InputSystem): Mouse, whose motion the host sets per frame.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>delta and scroll hold what the host set (stand-in: delta.Set / scroll.Set) for the next frame; both fall back to zero at the frame's end.</summary>
    public class Mouse
    {
        static Mouse()
        {
            StandIn.Engine.FrameEnd += () => current?.EndFrame();
        }

        public static Mouse current { get; set; } = new Mouse();

        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();

        void EndFrame()
        {
            delta.Set(Vector2.zero);
            scroll.Set(Vector2.zero);
        }
    }
}
