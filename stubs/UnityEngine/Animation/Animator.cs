// Stand-in for UnityEngine.Animator, Animation, AnimationClip, Avatar and HumanBodyBones (Unity is
// not available here): parameters, clips and play state as data on the player's clock; no pose is
// evaluated, so nothing moves by itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }

        public WrapMode wrapMode { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public virtual AnimationClip[] animationClips => new AnimationClip[0];
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        Dictionary<string, AnimationClip> m_Overrides = new Dictionary<string, AnimationClip>();

        public AnimatorOverrideController()
        {
        }

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            runtimeAnimatorController = controller;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimationClip this[string name]
        {
            get => m_Overrides.TryGetValue(name, out AnimationClip c) ? c : null;
            set => m_Overrides[name] = value;
        }

        public override AnimationClip[] animationClips => runtimeAnimatorController?.animationClips ?? new AnimationClip[0];
    }

    public class Avatar : Object
    {
        public bool isValid => true;

        public bool isHuman { get; set; } = true;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }

        public int nameHash => Animator.StringToHash(name);

        public AnimatorControllerParameterType type { get; set; }
    }

    public class Animator : Behaviour
    {
        Dictionary<int, object> m_Values = new Dictionary<int, object>();
        Dictionary<int, (string name, AnimatorControllerParameterType type)> m_Parameters =
            new Dictionary<int, (string, AnimatorControllerParameterType)>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public Avatar avatar { get; set; }

        public bool applyRootMotion { get; set; }

        public float speed { get; set; } = 1f;

        public bool isHuman => avatar != null && avatar.isHuman;

        /// <summary>The root motion of the last evaluated frame; no pose is evaluated here.</summary>
        public Vector3 deltaPosition => Vector3.zero;

        /// <summary>The parameters set so far (no controller asset is read here).</summary>
        public AnimatorControllerParameter[] parameters =>
            m_Parameters.Values.Select(p => new AnimatorControllerParameter { name = p.name, type = p.type }).ToArray();

        public int parameterCount => m_Parameters.Count;

        public static int StringToHash(string name)
        {
            // A stable hash (FNV-1a) so the same name gives the same id in every run.
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "")
                    h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        void Set(string name, object value, AnimatorControllerParameterType type)
        {
            int id = StringToHash(name);
            m_Parameters[id] = (name, type);
            m_Values[id] = value;
        }

        void Set(int id, object value, AnimatorControllerParameterType type)
        {
            if (!m_Parameters.ContainsKey(id))
                m_Parameters[id] = (id.ToString(), type);
            m_Values[id] = value;
        }

        T Get<T>(int id) => m_Values.TryGetValue(id, out object v) && v is T t ? t : default;

        public void SetBool(string name, bool value) => Set(name, value, AnimatorControllerParameterType.Bool);
        public void SetBool(int id, bool value) => Set(id, value, AnimatorControllerParameterType.Bool);
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public void SetFloat(string name, float value) => Set(name, value, AnimatorControllerParameterType.Float);
        public void SetFloat(int id, float value) => Set(id, value, AnimatorControllerParameterType.Float);

        /// <summary>Moves the parameter toward the value, reaching it over about dampTime.</summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(name);
            float t = dampTime > 0f ? Mathf.Clamp01(deltaTime / dampTime) : 1f;
            SetFloat(name, current + (value - current) * t);
        }
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetInteger(string name, int value) => Set(name, value, AnimatorControllerParameterType.Int);
        public void SetInteger(int id, int value) => Set(id, value, AnimatorControllerParameterType.Int);
        public int GetInteger(string name) => Get<int>(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);
        public void SetTrigger(string name) => Set(name, true, AnimatorControllerParameterType.Trigger);
        public void SetTrigger(int id) => Set(id, true, AnimatorControllerParameterType.Trigger);
        public void ResetTrigger(string name) => Set(name, false, AnimatorControllerParameterType.Trigger);
        public void ResetTrigger(int id) => Set(id, false, AnimatorControllerParameterType.Trigger);

        /// <summary>Back to the default state: parameters are cleared.</summary>
        public void Rebind() => m_Values.Clear();

        /// <summary>The child transform of the humanoid bone, found by the usual rig names; null without a humanoid avatar.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman)
                return null;
            string bone = humanBoneId.ToString();
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t =>
                t.name.Equals(bone, StringComparison.OrdinalIgnoreCase) ||
                t.name.EndsWith(":" + bone, StringComparison.OrdinalIgnoreCase) ||
                t.name.Replace("_", "").Replace(" ", "").EndsWith(bone, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class AnimationState
    {
        internal AnimationState(AnimationClip clip)
        {
            this.clip = clip;
        }

        public AnimationClip clip { get; }

        public string name => clip.name;
    }

    /// <summary>The legacy animation component: named clips, one playing at a time, ending after its length unless looping.</summary>
    public class Animation : Behaviour, IEnumerable
    {
        [SerializeField] List<AnimationClip> m_Clips = new List<AnimationClip>();
        string m_Playing;
        float m_StartedAt;

        public AnimationClip clip { get; set; }

        public bool playAutomatically { get; set; } = true;

        public WrapMode wrapMode { get; set; }

        public bool isPlaying
        {
            get
            {
                AnimationClip c = Find(m_Playing);
                if (c == null)
                    return false;
                WrapMode mode = wrapMode != WrapMode.Default ? wrapMode : c.wrapMode;
                return mode == WrapMode.Loop || mode == WrapMode.PingPong || mode == WrapMode.ClampForever || Time.time - m_StartedAt < c.length;
            }
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            clip.name = newName;
            m_Clips.RemoveAll(c => c == null || c.name == newName);
            m_Clips.Add(clip);
        }

        public int GetClipCount() => m_Clips.Count(c => c != null);

        AnimationClip Find(string name) => name == null ? null : m_Clips.FirstOrDefault(c => c != null && c.name == name) ?? (clip != null && clip.name == name ? clip : null);

        public bool Play() => clip != null && Play(clip.name);

        public bool Play(string animation)
        {
            if (Find(animation) == null)
                return false;
            m_Playing = animation;
            m_StartedAt = Time.time;
            return true;
        }

        public void CrossFade(string animation, float fadeLength = 0.3f) => Play(animation);

        public void Stop() => m_Playing = null;

        public void Stop(string name)
        {
            if (m_Playing == name)
                m_Playing = null;
        }

        public IEnumerator GetEnumerator() => m_Clips.Where(c => c != null).Select(c => new AnimationState(c)).ToList().GetEnumerator();

        internal override void OnBecameEnabled()
        {
            base.OnBecameEnabled();
            if (playAutomatically)
                Play();
        }
    }
}
