// Stand-in for the Unity engine: Animator and what it plays. Unity keeps the state machine in native code; here
// RuntimeAnimatorController carries a small model of it (bool parameters, states with a length in seconds, the
// first state being the default, and transitions on bool conditions) that the host or the editor's
// AnimatorController fills. The Animator plays it frame by frame from PlayerLoop.Step (after Update, before
// LateUpdate): normalizedTime grows by deltaTime / length, transitions fire when their conditions hold (and their
// exit time is reached), Play/CrossFade take effect at the next animator update, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Motion : Object { }

    public class AnimationClip : Motion { }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Bool;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        // ---- stand-in model (see the top of the file) ----
        public readonly List<AnimatorControllerParameter> modelParameters = new List<AnimatorControllerParameter>();
        /// <summary>The first state is the default state.</summary>
        public readonly List<ModelState> modelStates = new List<ModelState>();
        public readonly List<ModelTransition> modelTransitions = new List<ModelTransition>();

        public class ModelState
        {
            public string name;
            /// <summary>Seconds for normalizedTime to go from 0 to 1.</summary>
            public float length = 1f;
        }

        public class ModelTransition
        {
            /// <summary>Source state name; null for "any state".</summary>
            public string from;
            public string to;
            /// <summary>Seconds; 0 switches at once.</summary>
            public float duration;
            public bool hasExitTime;
            /// <summary>Normalized time of the source state from which the transition may fire, when hasExitTime.</summary>
            public float exitTime = 1f;
            /// <summary>Each bool parameter must have the given value.</summary>
            public List<KeyValuePair<string, bool>> conditions = new List<KeyValuePair<string, bool>>();
        }
    }

    public struct AnimatorStateInfo
    {
        internal int m_Name, m_FullPath;
        internal float m_NormalizedTime, m_Length;

        public int shortNameHash => m_Name;
        public int fullPathHash => m_FullPath;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public bool IsName(string name) { var h = Animator.StringToHash(name); return h == m_Name || h == m_FullPath; }
    }

    public class Animator : Behaviour
    {
        [SerializeField] RuntimeAnimatorController m_Controller;

        bool m_Initialized;
        readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        RuntimeAnimatorController.ModelState m_State, m_Next;
        float m_Time, m_NextTime, m_TransitionTime, m_TransitionDuration;
        bool m_HasPending;
        int m_PendingHash;
        float m_PendingOffset, m_PendingDuration;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                if (isActiveAndEnabled) Initialize();
            }
        }

        /// <summary>True while enabled on an active object with a controller; disabling resets the state.</summary>
        public bool isInitialized => m_Initialized && isActiveAndEnabled;

        public AnimatorControllerParameter[] parameters => m_Controller != null ? m_Controller.modelParameters.ToArray() : new AnimatorControllerParameter[0];

        void OnEnable() => Initialize();
        void OnDisable() => m_Initialized = false;

        void Initialize()
        {
            m_Initialized = m_Controller != null;
            m_Bools.Clear();
            m_Next = null;
            m_HasPending = false;
            m_Time = 0f;
            if (!m_Initialized) return;
            foreach (var p in m_Controller.modelParameters) m_Bools[p.nameHash] = p.defaultBool;
            m_State = m_Controller.modelStates.FirstOrDefault();
        }

        bool Check()
        {
            if (isInitialized) return true;
            Debug.LogWarning("Animator is not playing an AnimatorController");
            return false;
        }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value)
        {
            if (!Check()) return;
            if (m_Bools.ContainsKey(id)) m_Bools[id] = value;
            else Debug.LogWarning("Parameter hash " + id + " does not exist.");
        }
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Check() && m_Bools.TryGetValue(id, out var v) && v;

        /// <summary>
        /// The layerIndex argument is ignored in this stub, and the answer always comes from its
        /// single state machine; Unity answers for the layer it is given.
        /// </summary>
        public bool IsInTransition(int layerIndex) => isInitialized && m_Next != null;

        /// <summary>
        /// The layerIndex argument is ignored in this stub, and every index reports the same state;
        /// Unity reports the current state of the given layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!isInitialized || m_State == null) return default;
            return new AnimatorStateInfo
            {
                m_Name = StringToHash(m_State.name),
                m_FullPath = StringToHash("Base Layer." + m_State.name),
                m_NormalizedTime = m_Time / Length(m_State),
                m_Length = m_State.length,
            };
        }

        /// <summary>
        /// The layerIndex argument is ignored in this stub, so a state is found by its short or
        /// "Base Layer." name hash whatever the index; Unity looks only in the given layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => FindState(stateID) != null;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => CrossFade(stateNameHash, 0f, layer, normalizedTime);

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f)
            => CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer, normalizedTimeOffset, normalizedTransitionTime);
        /// <summary>
        /// The layer and normalizedTransitionTime arguments are ignored in this stub, so the
        /// crossfade always starts at the beginning of the transition. Unity uses layer to choose
        /// the layer and normalizedTransitionTime as the starting point within the transition.
        /// </summary>
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f)
        {
            if (!Check()) return;
            m_HasPending = true;
            m_PendingHash = stateHashName;
            m_PendingOffset = float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset;
            m_PendingDuration = m_State != null ? normalizedTransitionDuration * m_State.length : 0f;
        }

        RuntimeAnimatorController.ModelState FindState(int hash) =>
            m_Controller?.modelStates.FirstOrDefault(s => StringToHash(s.name) == hash || StringToHash("Base Layer." + s.name) == hash);
        RuntimeAnimatorController.ModelState FindState(string name) => m_Controller.modelStates.FirstOrDefault(s => s.name == name);
        static float Length(RuntimeAnimatorController.ModelState s) => s.length > 0f ? s.length : 1f;

        /// <summary>One animator update, from PlayerLoop.Step.</summary>
        internal void Advance(float deltaTime)
        {
            if (!isInitialized || m_State == null) return;
            if (m_HasPending)
            {
                m_HasPending = false;
                var target = FindState(m_PendingHash);
                if (target == null)
                    Debug.LogWarning("Animator.GotoState: State could not be found");
                else
                    Begin(target, m_PendingDuration, m_PendingOffset * Length(target));
            }
            else if (m_Next != null)
            {
                m_Time += deltaTime;
                m_NextTime += deltaTime;
                m_TransitionTime += deltaTime;
                if (m_TransitionTime >= m_TransitionDuration) End();
            }
            else
                m_Time += deltaTime;

            if (m_Next != null) return;
            foreach (var t in m_Controller.modelTransitions)
            {
                if (t.from != null ? t.from != m_State.name : t.to == m_State.name) continue;
                if (t.hasExitTime && m_Time / Length(m_State) < t.exitTime) continue;
                if (!t.conditions.All(c => m_Bools.TryGetValue(StringToHash(c.Key), out var v) && v == c.Value)) continue;
                var target = FindState(t.to);
                if (target == null) continue;
                Begin(target, t.duration, 0f);
                break;
            }
        }

        void Begin(RuntimeAnimatorController.ModelState target, float duration, float time)
        {
            m_Next = target;
            m_NextTime = time;
            m_TransitionTime = 0f;
            m_TransitionDuration = duration;
            if (duration <= 0f) End();
        }

        void End()
        {
            m_State = m_Next;
            m_Time = m_NextTime;
            m_Next = null;
        }
    }
}
