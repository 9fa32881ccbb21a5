// Stand-in-only (no Unity counterpart): the frame driver a host calls to run the engine stand-in,
// and the few settings a host makes (assets, layer names).
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        // Called once a frame after Update, with the frame's delta time (engine work such as
        // NavMeshAgents moving hooks in here).
        public static event Action<float> Tick;

        // Called once a frame after everything else (input clears its "this frame" flags here).
        public static event Action FrameEnd;

        // What GUI drew in the last OnGUI pass, in drawing order.
        public static List<GuiDraw> Drawn { get; } = new List<GuiDraw>();

        // Exceptions thrown by messages, coroutines and engine hooks, also written to the console.
        public static List<Exception> Exceptions { get; } = new List<Exception>();

        // Layer names by index; LayerMask.NameToLayer looks names up here. A host names its layers.
        public static string[] Layers { get; } = NewLayers();

        private static string[] NewLayers()
        {
            string[] l = new string[32];
            l[0] = "Default";
            l[1] = "TransparentFX";
            l[2] = "Ignore Raycast";
            l[4] = "Water";
            l[5] = "UI";
            return l;
        }

        // Float time adds up with rounding errors: a wait that ends within this of now has ended.
        internal const float TimeSlack = 1e-4f;

        // Runs one frame of dt simulated seconds.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;

            MonoBehaviour[] all = MonoBehaviour.All.ToArray();
            foreach (MonoBehaviour mb in all)
            {
                Lifecycle.StartIfDue(mb);
            }
            Pass(all, "Update");
            CallEach(Tick, a => a(dt));
            Coroutines.RunFrame();
            Pass(all, "LateUpdate");
            Application.RaiseBeforeRender();

            Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour mb in all)
            {
                if (mb.started && Lifecycle.Runs(mb) && Lifecycle.Has(mb, "OnGUI"))
                {
                    GUI.color = Color.white;
                    Lifecycle.Send(mb, "OnGUI");
                }
            }
            Event.current = null;

            Lifecycle.DestroyDue();
            CallEach(FrameEnd, a => a());
        }

        private static void Pass(MonoBehaviour[] all, string message)
        {
            foreach (MonoBehaviour mb in all)
            {
                if (mb.started && Lifecycle.Runs(mb))
                {
                    Lifecycle.Send(mb, message);
                }
            }
        }

        // Calls each handler of an event in turn; one that throws is logged and the rest still run.
        internal static void CallEach<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null)
            {
                return;
            }
            foreach (T a in handlers.GetInvocationList())
            {
                try
                {
                    call(a);
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
        }

        // Runs frames of dt until at least the given simulated seconds have passed.
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / dt - 1e-4));
            for (int i = 0; i < frames; i++)
            {
                Frame(dt);
            }
        }

        // Makes go (and everything under it) an asset, a prefab: not in the scene, no messages.
        // Mark it before adding components so that none of them wakes; Instantiate makes live
        // scene copies.
        public static void MarkAsset(GameObject go)
        {
            go.assetMark = true;
        }

        // Like Unity's console: an exception is printed and the frame goes on.
        internal static void LogException(Exception e)
        {
            Exceptions.Add(e);
            Console.WriteLine(e.GetType().FullName + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }

        internal static void LogError(string message)
        {
            Console.WriteLine(message);
        }
    }
}
