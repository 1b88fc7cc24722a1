// Stand-in for the engine's animation types (UnityEngine): Animator (+ RuntimeAnimatorController,
// AnimatorControllerParameter(Type), AnimatorStateInfo, AnimatorCullingMode), the legacy
// Animation and AnimationState, and AnimationClip. Nothing animates: they keep their clips,
// parameters and states, and record what was asked (Calls, LastPlayed) so a run can show it.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public AnimationClip()
        {
            name = string.Empty;
        }

        /// <summary>Length in seconds (set by whoever builds the clip).</summary>
        public float length { get; set; }
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = string.Empty;
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>
    /// The controller asset: its clips (each one a state of the same name on layer 0, the first
    /// being the default state) and its parameters. Host side: fill clips and parameters.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public List<AnimationClip> clips = new List<AnimationClip>();
        public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();

        public AnimationClip[] animationClips => clips.ToArray();
    }

    public struct AnimatorStateInfo
    {
        private readonly string _name;

        internal AnimatorStateInfo(string name, float length, float speed)
        {
            _name = name ?? string.Empty;
            this.length = length;
            this.speed = speed;
        }

        public int shortNameHash => Animator.StringToHash(_name);
        public int fullPathHash => Animator.StringToHash("Base Layer." + _name);
        public float length { get; }
        public float speed { get; }
        public bool IsName(string name) => name == _name || name == "Base Layer." + _name;
    }

    public class Animator : Behaviour
    {
        // The controller is an asset: Instantiate keeps the copy on the same one. Parameter
        // values, the current state and the record are per animator and start fresh on a copy.
        [SerializeField] internal RuntimeAnimatorController m_Controller;
        [SerializeField] internal AnimatorCullingMode m_CullingMode = AnimatorCullingMode.AlwaysAnimate;
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly List<string> _calls = new List<string>();
        private string _state;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                ResetValues();
            }
        }

        public AnimatorCullingMode cullingMode
        {
            get => m_CullingMode;
            set => m_CullingMode = value;
        }

        public float speed { get; set; } = 1f;

        public bool isInitialized => m_Controller != null && enabled && gameObject.activeInHierarchy;

        /// <summary>Host side: the controller's clips (a controller is made if there is none).</summary>
        public List<AnimationClip> clips => Controller().clips;

        /// <summary>Host side: adds a parameter to the controller (made if there is none).</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            Controller().parameters.Add(new AnimatorControllerParameter { name = name, type = type });
        }

        /// <summary>Host side: everything asked of this animator, in order ("Play Spin", "SetTrigger Pulse", "SetBool Lit True", "Rebind").</summary>
        public IReadOnlyList<string> Calls => _calls;

        /// <summary>Host side: the state last asked to play, or null.</summary>
        public string LastPlayed { get; private set; }

        /// <summary>The current state's name (the default state until something plays).</summary>
        public string CurrentState => _state ?? DefaultState();

        private RuntimeAnimatorController Controller()
        {
            if (m_Controller == null)
                m_Controller = new RuntimeAnimatorController { name = gameObject.name + " Controller" };
            return m_Controller;
        }

        private string DefaultState()
        {
            if (m_Controller == null)
                return null;
            foreach (AnimationClip c in m_Controller.clips)
            {
                if (c != null)
                    return c.name;
            }
            return null;
        }

        private AnimationClip StateClip(string state)
        {
            if (m_Controller == null || state == null)
                return null;
            foreach (AnimationClip c in m_Controller.clips)
            {
                if (c != null && c.name == state)
                    return c;
            }
            return null;
        }

        private string StateByHash(int hash)
        {
            if (m_Controller == null)
                return null;
            foreach (AnimationClip c in m_Controller.clips)
            {
                if (c != null && (StringToHash(c.name) == hash || StringToHash("Base Layer." + c.name) == hash))
                    return c.name;
            }
            return null;
        }

        private AnimatorControllerParameter Parameter(string name)
        {
            if (m_Controller == null)
                return null;
            foreach (AnimatorControllerParameter p in m_Controller.parameters)
            {
                if (p != null && p.name == name)
                    return p;
            }
            return null;
        }

        private void ResetValues()
        {
            _values.Clear();
            _state = null;
        }

        /// <summary>CRC-32 of the name: the same id for the same text on every run.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? string.Empty))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public int parameterCount => m_Controller != null ? m_Controller.parameters.Count : 0;

        public AnimatorControllerParameter[] parameters => m_Controller != null ? m_Controller.parameters.ToArray() : new AnimatorControllerParameter[0];

        public AnimatorControllerParameter GetParameter(int index)
        {
            if (index < 0 || index >= parameterCount)
                throw new IndexOutOfRangeException("Index must be between 0 and " + parameterCount);
            return m_Controller.parameters[index];
        }

        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && StateByHash(stateID) != null;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Record("Play " + stateName);
            LastPlayed = stateName;
            if (StateClip(stateName) != null)
                _state = stateName;
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            string state = StateByHash(stateNameHash);
            Record("Play " + (state ?? "#" + stateNameHash.ToString(CultureInfo.InvariantCulture)));
            LastPlayed = state;
            if (state != null)
                _state = state;
        }

        /// <summary>Would step the animation by deltaTime; nothing animates, so only the call is kept.</summary>
        public void Update(float deltaTime)
        {
            UpdateCount++;
        }

        /// <summary>Host side: how many times Update(deltaTime) was called.</summary>
        public int UpdateCount { get; private set; }

        public void Rebind()
        {
            Record("Rebind");
            ResetValues();
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            string state = CurrentState;
            AnimationClip clip = StateClip(state);
            return new AnimatorStateInfo(state, clip != null ? clip.length : 0f, speed);
        }

        public void SetTrigger(string name)
        {
            Record("SetTrigger " + name);
            if (Parameter(name) != null)
                _values[name] = 1f;
        }

        public void SetBool(string name, bool value)
        {
            Record("SetBool " + name + " " + value);
            if (Parameter(name) != null)
                _values[name] = value ? 1f : 0f;
        }

        /// <summary>The parameter's value (a trigger reads as set until reset), its default before any set.</summary>
        public bool GetBool(string name)
        {
            if (_values.TryGetValue(name, out float v))
                return v != 0f;
            AnimatorControllerParameter p = Parameter(name);
            return p != null && p.defaultBool;
        }

        private void Record(string call) => _calls.Add(call);
    }

    public class AnimationState
    {
        internal AnimationState(string name, AnimationClip clip)
        {
            this.name = name;
            this.clip = clip;
        }

        public string name { get; }
        public AnimationClip clip { get; }
        public float length => clip != null ? clip.length : 0f;
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
    }

    /// <summary>The legacy animation component: named clips, one default clip.</summary>
    public class Animation : Behaviour
    {
        [SerializeField] internal AnimationClip m_Clip;
        // Parallel arrays, replaced (not changed in place) so a copy never shares edits.
        [SerializeField] internal AnimationClip[] m_Clips = new AnimationClip[0];
        [SerializeField] internal string[] m_ClipNames = new string[0];
        private readonly Dictionary<string, AnimationState> _states = new Dictionary<string, AnimationState>(StringComparer.Ordinal);
        private readonly List<string> _calls = new List<string>();

        /// <summary>The default clip (Play() plays it). AddClip sets it when there is none yet, as
        /// the editor does for a component's first clip.</summary>
        public AnimationClip clip
        {
            get => m_Clip;
            set => m_Clip = value;
        }

        /// <summary>Host side: everything asked of this component ("Play FanSpin", "Rewind").</summary>
        public IReadOnlyList<string> Calls => _calls;

        /// <summary>Host side: the clip name last asked to play, or null.</summary>
        public string LastPlayed { get; private set; }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null)
                throw new ArgumentNullException(nameof(clip));
            int n = m_Clips.Length;
            var clips = new AnimationClip[n + 1];
            var names = new string[n + 1];
            Array.Copy(m_Clips, clips, n);
            Array.Copy(m_ClipNames, names, n);
            clips[n] = clip;
            names[n] = newName;
            m_Clips = clips;
            m_ClipNames = names;
            _states.Remove(newName);
            if (m_Clip == null)
                m_Clip = clip;
        }

        /// <summary>The state of the clip added under that name (or the default clip's name), else null.</summary>
        public AnimationState this[string name]
        {
            get
            {
                if (name == null)
                    return null;
                if (_states.TryGetValue(name, out AnimationState s))
                    return s;
                AnimationClip found = null;
                for (int i = 0; i < m_ClipNames.Length; i++)
                {
                    if (m_ClipNames[i] == name)
                    {
                        found = m_Clips[i];
                        break;
                    }
                }
                if (found == null && m_Clip != null && m_Clip.name == name)
                    found = m_Clip;
                if (found == null)
                    return null;
                s = new AnimationState(name, found);
                _states[name] = s;
                return s;
            }
        }

        public bool Play()
        {
            if (m_Clip == null)
            {
                _calls.Add("Play");
                return false;
            }
            return Play(m_Clip.name);
        }

        public bool Play(string animation)
        {
            _calls.Add("Play " + animation);
            LastPlayed = animation;
            AnimationState state = this[animation];
            if (state == null)
                return false;
            foreach (AnimationState other in _states.Values)
                other.enabled = false;
            state.enabled = true;
            state.weight = 1f;
            return true;
        }

        public void Rewind()
        {
            _calls.Add("Rewind");
            foreach (AnimationState s in _states.Values)
                s.time = 0f;
        }
    }
}
