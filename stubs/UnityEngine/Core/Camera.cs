// Stand-in for UnityEngine (CoreModule, UIModule, ParticleSystemModule): Camera, Canvas,
// CanvasGroup, Light and ParticleSystem; they remember what was set.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        // The first enabled camera in the scene tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (c.enabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    // Nothing emits here: a particle system has no particles unless a host says otherwise.
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; internal set; }
        public int particleCount { get; internal set; }
    }
}
