// Stand-in for Unity's animation types (UnityEngine.AnimationModule): Animator, AnimatorStateInfo, RuntimeAnimatorController, AnimatorOverrideController, AnimationClip. Parameters and the current state are kept; nothing is animated.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public class RuntimeAnimatorController : Object
    {
        // The clips (states) the controller holds; the host or a data asset fills them.
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<string, AnimationClip> overrides = new Dictionary<string, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[string name] { get => overrides.TryGetValue(name, out var c) ? c : null; set => overrides[name] = value; }
        public AnimationClip this[AnimationClip clip] { get => clip == null ? null : this[clip.name]; set { if (clip != null) this[clip.name] = value; } }
    }

    public struct AnimatorStateInfo
    {
        internal int hash; internal float len, time;
        public int shortNameHash => hash;
        public float length => len;
        public float normalizedTime => time;
        public bool IsName(string name) => Animator.StringToHash(name) == hash || Animator.StringToHash("Base Layer." + name) == hash;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        readonly Dictionary<int, int> stateByLayer = new Dictionary<int, int>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }

        // CRC-32 of the name, as Unity's hashes.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;
        public void SetTrigger(int id) => parameters[id] = true;
        public void ResetTrigger(string name) => parameters[StringToHash(name)] = false;
        public void ResetTrigger(int id) => parameters[id] = false;
        public void SetBool(string name, bool v) => parameters[StringToHash(name)] = v;
        public void SetBool(int id, bool v) => parameters[id] = v;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => parameters.TryGetValue(id, out var v) && v is bool b && b;
        public void SetFloat(string name, float v) => parameters[StringToHash(name)] = v;
        public void SetFloat(int id, float v) => parameters[id] = v;
        /// <summary>
        /// This stub ignores the damping and sets the value at once. Unity moves the value toward
        /// the target over dampTime.
        /// </summary>
        public void SetFloat(string name, float v, float dampTime, float deltaTime) => SetFloat(name, v);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => parameters.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int v) => parameters[StringToHash(name)] = v;
        public void SetInteger(int id, int v) => parameters[id] = v;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => parameters.TryGetValue(id, out var v) && v is int i ? i : 0;

        AnimationClip Clip(int hash)
        {
            var c = runtimeAnimatorController;
            if (c is AnimatorOverrideController o && o.runtimeAnimatorController != null) c = o.runtimeAnimatorController;
            if (c?.animationClips == null) return null;
            foreach (var clip in c.animationClips) if (clip != null && StringToHash(clip.name) == hash) return clip;
            return null;
        }
        // Without the controller's state machine, a state exists when the controller lists a clip of that name,
        // or lists no clips at all (an asset whose states are unknown here).
        public bool HasState(int layerIndex, int stateID)
        {
            var c = runtimeAnimatorController;
            if (c is AnimatorOverrideController o && o.runtimeAnimatorController != null) c = o.runtimeAnimatorController;
            if (c == null) return false;
            return c.animationClips == null || c.animationClips.Length == 0 || Clip(stateID) != null;
        }
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            stateByLayer[layer < 0 ? 0 : layer] = stateNameHash;
            stateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }
        float stateTime;
        /// <summary>
        /// This stub ignores the duration and switches at once, as Play does. Unity blends from the
        /// current state over that time.
        /// </summary>
        public void CrossFade(string stateName, float duration, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(stateName, layer, normalizedTime);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            stateByLayer.TryGetValue(layerIndex, out int h);
            var clip = Clip(h);
            return new AnimatorStateInfo { hash = h, len = clip != null ? clip.length : 1f, time = stateTime };
        }
        /// <summary>
        /// This stub does nothing here, so the state's normalized time never advances. Unity
        /// evaluates the animator by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }
}
