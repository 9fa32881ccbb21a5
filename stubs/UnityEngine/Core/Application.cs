// Stand-in for UnityEngine (CoreModule): Application, Screen, Cursor and Debug.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Application
    {
        // Raised once a frame after LateUpdate, before OnGUI.
        public static event Action onBeforeRender;

        internal static void RaiseBeforeRender() => Engine.CallEach(onBeforeRender, a => a());
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public struct LayerMask
    {
        // The index of a named layer (Engine.Layers holds the names), or -1.
        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(Engine.Layers, layerName);
        }
    }
}
