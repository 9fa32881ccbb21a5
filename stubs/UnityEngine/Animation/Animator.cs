// Stand-in for UnityEngine (AnimationModule): Animator, which remembers its parameters and layer weights.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps bool and float parameter values by name (a trigger is a bool that ResetTrigger clears;
    /// nothing sets an integer, so one reads 0) and layer weights (the base layer weighs 1). No state
    /// machine runs: a layer has no current state or clip.
    /// </summary>
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public int layerCount { get; set; } = 1;

        /// <summary>The controller's declared parameters; stand-in: set by whoever builds the animator.</summary>
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];

        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetBool(string name, bool value) => bools[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        public int GetInteger(string name) => 0;
        public void SetTrigger(string name) => bools[name] = true;
        public void ResetTrigger(string name) => bools[name] = false;

        public float GetLayerWeight(int layerIndex) => weights.TryGetValue(layerIndex, out float w) ? w : (layerIndex == 0 ? 1f : 0f);
        public void SetLayerWeight(int layerIndex, float weight) => weights[layerIndex] = weight;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default(AnimatorStateInfo);

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
    }
}
