// Stand-in for the Unity editor: AnimatorController and its layers, state machine, states and transitions, built in
// memory. Every change is mirrored into the stand-in model of UnityEngine.RuntimeAnimatorController (bool
// parameters, states, transitions on bool conditions) so that an Animator plays the controller. The asset file
// written for it holds that model as JSON.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UnityEditor.Animations
{
    public enum AnimatorConditionMode
    {
        If = 1,
        IfNot = 2,
        Greater = 3,
        Less = 4,
        Equals = 6,
        NotEqual = 7,
    }

    public class AnimatorController : RuntimeAnimatorController, AssetDatabase.AnimationsModel
    {
        AnimatorControllerLayer[] m_Layers = new AnimatorControllerLayer[0];

        public AnimatorController() { }

        public AnimatorControllerLayer[] layers
        {
            get => m_Layers.ToArray();
            set => m_Layers = value ?? new AnimatorControllerLayer[0];
        }

        public AnimatorControllerParameter[] parameters => modelParameters.ToArray();

        /// <summary>A controller with one layer ("Base Layer"), created as an asset at path.</summary>
        public static AnimatorController CreateAnimatorControllerAtPath(string path)
        {
            var controller = new AnimatorController { name = Path.GetFileNameWithoutExtension(path) };
            controller.AddLayer("Base Layer");
            AssetDatabase.CreateAsset(controller, path);
            return controller;
        }

        public void AddLayer(string name)
        {
            // Unity's AddLayer makes the name unique among the layers, but here it is used as
            // given, and the states of every layer go into the controller's one model list.
            var layer = new AnimatorControllerLayer { name = name, stateMachine = new AnimatorStateMachine(this) { name = name } };
            m_Layers = m_Layers.Concat(new[] { layer }).ToArray();
        }

        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            modelParameters.Add(new AnimatorControllerParameter { name = name, type = type });
        }

        JToken AssetDatabase.AnimationsModel.ToJson() => new JObject
        {
            ["parameters"] = JArray.FromObject(modelParameters.Select(p => new { p.name, type = p.type.ToString(), p.defaultBool })),
            ["states"] = JArray.FromObject(modelStates.Select(s => new { s.name, s.length })),
            ["transitions"] = JArray.FromObject(modelTransitions.Select(t => new
            {
                t.from, t.to, t.duration, t.hasExitTime, t.exitTime,
                conditions = t.conditions.Select(c => new { parameter = c.Key, value = c.Value }),
            })),
        };
    }

    public class AnimatorControllerLayer
    {
        public string name;
        public AnimatorStateMachine stateMachine;
    }

    public class AnimatorStateMachine : Object
    {
        readonly AnimatorController m_Controller;
        readonly List<AnimatorState> m_States = new List<AnimatorState>();
        AnimatorState m_DefaultState;

        internal AnimatorStateMachine(AnimatorController controller) { m_Controller = controller; }

        /// <summary>The first state added is the default until another is set.</summary>
        public AnimatorState defaultState
        {
            get => m_DefaultState;
            set
            {
                m_DefaultState = value;
                var model = m_Controller.modelStates;
                if (value != null && model.Remove(value.m_Model)) model.Insert(0, value.m_Model);
            }
        }

        public AnimatorState AddState(string name)
        {
            var state = new AnimatorState(m_Controller, new RuntimeAnimatorController.ModelState { name = name });
            m_States.Add(state);
            m_Controller.modelStates.Add(state.m_Model);
            if (m_DefaultState == null) m_DefaultState = state;
            return state;
        }
    }

    public class AnimatorState : Object
    {
        readonly AnimatorController m_Controller;
        internal readonly RuntimeAnimatorController.ModelState m_Model;

        internal AnimatorState(AnimatorController controller, RuntimeAnimatorController.ModelState model)
        {
            m_Controller = controller;
            m_Model = model;
        }

        public override string name
        {
            get => m_Model.name;
            set => m_Model.name = value;
        }

        /// <summary>
        /// The motion is only stored on the state and is not copied into the model state that the
        /// Animator plays.
        /// </summary>
        public Motion motion { get; set; }

        public AnimatorStateTransition AddTransition(AnimatorState destinationState)
        {
            var transition = new AnimatorStateTransition(new RuntimeAnimatorController.ModelTransition { from = name, to = destinationState.name });
            m_Controller.modelTransitions.Add(transition.m_Model);
            return transition;
        }
    }

    public class AnimatorStateTransition : Object
    {
        internal readonly RuntimeAnimatorController.ModelTransition m_Model;

        internal AnimatorStateTransition(RuntimeAnimatorController.ModelTransition model) { m_Model = model; }

        public bool hasExitTime
        {
            get => m_Model.hasExitTime;
            set => m_Model.hasExitTime = value;
        }

        public float exitTime
        {
            get => m_Model.exitTime;
            set => m_Model.exitTime = value;
        }

        public float duration
        {
            get => m_Model.duration;
            set => m_Model.duration = value;
        }

        /// <summary>If: the bool parameter is true; IfNot: it is false (the other modes apply to numbers, which the
        /// model does not hold).</summary>
        public void AddCondition(AnimatorConditionMode mode, float threshold, string parameter)
        {
            if (mode == AnimatorConditionMode.If || mode == AnimatorConditionMode.IfNot)
                m_Model.conditions.Add(new KeyValuePair<string, bool>(parameter, mode == AnimatorConditionMode.If));
        }
    }
}
