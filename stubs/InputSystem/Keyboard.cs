// Stand-in for UnityEngine.InputSystem (Unity.InputSystem): Keyboard, whose keys the host presses.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// The host presses and releases keys (stand-in: Press / Release). A press shows as
    /// wasPressedThisFrame through the next frame and is cleared at the frame's end; a key
    /// pressed and released before a frame still counts as pressed in it.
    /// </summary>
    public class Keyboard
    {
        static Keyboard()
        {
            StandIn.Engine.FrameEnd += () => current?.EndFrame();
        }

        public static Keyboard current { get; set; } = new Keyboard();

        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        /// <summary>Down while either shift key is.</summary>
        public KeyControl shiftKey { get; } = new KeyControl();
        public KeyControl f9Key => this[Key.F9];

        /// <summary>The key's control; none for Key.None.</summary>
        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None) return null;
                if (!keys.TryGetValue(key, out KeyControl k)) keys[key] = k = new KeyControl();
                return k;
            }
        }

        /// <summary>Stand-in only: the key goes down (a key already held stays as it is).</summary>
        public void Press(Key key)
        {
            Down(this[key], true);
            UpdateShift();
        }

        /// <summary>Stand-in only: the key comes up.</summary>
        public void Release(Key key)
        {
            Down(this[key], false);
            UpdateShift();
        }

        /// <summary>Stand-in only: every key comes up and no press is pending.</summary>
        public void ReleaseAll()
        {
            foreach (KeyControl k in keys.Values) k.isPressed = false;
            UpdateShift();
            EndFrame();
        }

        static void Down(KeyControl k, bool down)
        {
            if (k == null) return;
            if (down && !k.isPressed) k.wasPressedThisFrame = true;
            k.isPressed = down;
        }

        void UpdateShift()
        {
            Down(shiftKey, this[Key.LeftShift].isPressed || this[Key.RightShift].isPressed);
        }

        void EndFrame()
        {
            foreach (KeyControl k in keys.Values) k.wasPressedThisFrame = false;
            shiftKey.wasPressedThisFrame = false;
        }
    }
}
