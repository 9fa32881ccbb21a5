// Stand-in for UnityEngine (AnimationModule): Animator, which remembers its parameters and layer weights.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps parameter values by name (a trigger is a bool that ResetTrigger clears) and layer
    /// weights (the base layer weighs 1). No state machine runs: the current state and clip of a
    /// layer are what the host set with SetCurrentState.
    /// </summary>
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public int layerCount { get; set; } = 1;

        /// <summary>The controller's declared parameters; stand-in: set by whoever builds the animator.</summary>
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];

        // Made on first use, so that a clone of an untouched prefab gets its own.
        Dictionary<string, bool> boolValues;
        Dictionary<string, float> floatValues;
        Dictionary<string, int> intValues;
        Dictionary<int, float> weightValues;
        Dictionary<int, AnimatorStateInfo> stateValues;
        Dictionary<int, AnimationClip> clipValues;

        Dictionary<string, bool> bools => boolValues ?? (boolValues = new Dictionary<string, bool>());
        Dictionary<string, float> floats => floatValues ?? (floatValues = new Dictionary<string, float>());
        Dictionary<string, int> ints => intValues ?? (intValues = new Dictionary<string, int>());
        Dictionary<int, float> weights => weightValues ?? (weightValues = new Dictionary<int, float>());
        Dictionary<int, AnimatorStateInfo> states => stateValues ?? (stateValues = new Dictionary<int, AnimatorStateInfo>());
        Dictionary<int, AnimationClip> clips => clipValues ?? (clipValues = new Dictionary<int, AnimationClip>());

        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetBool(string name, bool value) => bools[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        public int GetInteger(string name) => ints.TryGetValue(name, out int v) ? v : 0;
        public void SetTrigger(string name) => bools[name] = true;
        public void ResetTrigger(string name) => bools[name] = false;

        public float GetLayerWeight(int layerIndex) => weights.TryGetValue(layerIndex, out float w) ? w : (layerIndex == 0 ? 1f : 0f);
        public void SetLayerWeight(int layerIndex, float weight) => weights[layerIndex] = weight;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => states.TryGetValue(layerIndex, out AnimatorStateInfo s) ? s : default(AnimatorStateInfo);

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
            => clips.TryGetValue(layerIndex, out AnimationClip c) && c != null
                ? new[] { new AnimatorClipInfo { clip = c, weight = 1f } }
                : new AnimatorClipInfo[0];

        /// <summary>Stand-in only: what a layer is playing, as the host would have the state machine be.</summary>
        public void SetCurrentState(int layerIndex, int shortNameHash, float normalizedTime, AnimationClip clip = null)
        {
            states[layerIndex] = new AnimatorStateInfo { shortNameHash = shortNameHash, normalizedTime = normalizedTime };
            clips[layerIndex] = clip;
        }
    }
}
