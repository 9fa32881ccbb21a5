// Stand-in for UnityEngine (AnimationModule): AnimationClip, AnimatorClipInfo, AnimatorStateInfo, AnimatorControllerParameter.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; }
        public float normalizedTime { get; }
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }
}
