using UnityEngine;

namespace LORVIBEX.UI
{
    /// <summary>
    /// This class shows how to listen for variable changes and change animator parameters based on them.
    /// In this example, a prop, backed by a variable in the settings object, changes a piece of art's
    /// animation state.
    /// </summary>
    public class ExampleAnimationVB : MonoBehaviour, IPropReceiver
    {
        public DataPath variable;
        private Animator anim;
        
        // The previous state of the animation
        private string prevState;
        // The next state of the animation to play
        private string next;

        public Props props { get; set; }

        private void Awake()
        {
            anim = GetComponent<Animator>();
            
            Props.Inject(this);
            props.AddListener<string>(variable, Listener);
        }

        /// <summary>
        /// While the object is inactive, only the latest state is kept, and OnEnable applies it.
        /// </summary>
        private void Listener(string state)
        {
            if (gameObject.activeInHierarchy)
            {
                ChangeAnimation(state);
            }
            else
            {
                next = state;
            }
        }
        
        private void ChangeAnimation(string state)
        {
            // Each state names an animator bool; turning the new one on and the old one off leaves
            // at most one set by this component.
            if (prevState != state)
            {
                if (!string.IsNullOrEmpty(state))
                {
                    anim.SetBool(state, true);
                }

                if (!string.IsNullOrEmpty(prevState))
                {
                    anim.SetBool(prevState, false);
                }

                prevState = state;
            }
        }

        private void OnEnable()
        {
            // next is cleared once applied, so a state set later while active is not reverted.
            if (next != null)
            {
                ChangeAnimation(next);
                next = null;
            }
        }
    }
}
