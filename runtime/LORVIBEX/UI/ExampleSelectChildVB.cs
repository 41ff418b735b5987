/*
 * Shows one child of this object at a time, chosen by a string props value: the child whose name
 * matches the value is opened and all others are closed, and the default child is used when no
 * name matches. Each change starts a coroutine per child that drives the child's Animator through
 * an "open" bool until it settles in the "opened" or "closed" state; a child with no Animator is
 * simply switched on or off. Awake and OnEnable snap every child straight to its end state without
 * animating. A ChildTransitionState per child, shared by Listener and the coroutines, stops a
 * second coroutine from driving the same child.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LORVIBEX.UI
{
    public class ExampleSelectChildVB : MonoBehaviour, IPropReceiver
    {
        public DataPath variable;
        /// <summary>
        /// Name of the child shown when the value matches no child; it is lowercased unless
        /// caseSensitive is set.
        /// </summary>
        public string defaultState = "_";
        /// <summary>
        /// When true, a child with an Animator is deactivated once it reaches the closed state; a
        /// child without one is always deactivated on close.
        /// </summary>
        public bool disableChildrenAfterClose = false;
        /// <summary>
        /// When true, a request that changes direction mid-animation waits for the current clip to
        /// finish instead of flipping the open bool at once.
        /// </summary>
        public bool letAllAnimationsComplete = false;
        public bool caseSensitive = false;
        /// <summary>
        /// When false, animated transitions run one at a time in the order they were queued; when
        /// true, all of them run together.
        /// </summary>
        public bool overlapTransitions = false;
        private string prevState;
        private string defaultStateInternal;
        /// <summary>
        /// Filled only in Awake and later indexed directly, so every child must already exist by
        /// then.
        /// </summary>
        private Dictionary<Transform, ChildTransitionState> transitions = new Dictionary<Transform, ChildTransitionState>();
        private HashSet<string> available = new HashSet<string>();
        /// <summary>
        /// Animated transitions in start order; with overlapTransitions off, only the head may
        /// proceed.
        /// </summary>
        private Queue<ChildTransitionState> transitionQueue = new Queue<ChildTransitionState>();
        
        // These values are used internally and are precalculated to reduce redundant work
        private const string openParameterName = "open";
        private const string openStateName = "opened";
        private const string closedStateName = "closed";
        private int openParameterId;
        private int openStateNameHash;
        private int closedStateNameHash;


        public Props props { get; set; }

        /// <summary>
        /// Flags per child: IsOpening or IsClosing names the wanted end state, and isQueued marks a
        /// coroutine that is already driving the child.
        /// </summary>
        private class ChildTransitionState
        {
            public bool IsOpening = false;
            public bool IsClosing = false;
            public bool isQueued = false;

            public void ClearFlags()
            {
                IsOpening = false;
                IsClosing = false;
                isQueued = false;
            }
        }

        private void Awake()
        {
            Props.Inject(this);
            openParameterId = Animator.StringToHash(openParameterName);
            openStateNameHash = Animator.StringToHash(openStateName);
            closedStateNameHash = Animator.StringToHash(closedStateName);
            foreach (Transform child in transform)
            {
                var transitionData = new ChildTransitionState();
                transitions.Add(child, transitionData);
                var childName = child.name;
                if(!caseSensitive) {
                    childName = childName.ToLower();
                }
                if(!available.Contains(childName)) {
                    available.Add(childName);
                }
            }

            if (caseSensitive)
            {
                defaultStateInternal = defaultState;
            }
            else
            {
                defaultStateInternal = defaultState.ToLower();
            }

            // Initialize everything
            prevState = props.Get<string>(variable);
            // Stored and incoming values are lowered the same way, so the change check in Listener
            // and GetActiveChildName compare like with like.
            if(!caseSensitive) {
                prevState = prevState.ToLower();
            }
            // Puts every child straight into its end state for the current value before any change
            // can animate it.
            Initialize();
            props.AddListener<string>(variable, Listener, false);
        }

        private string GetActiveChildName(string state)
        {
            // Example with children Menu and Shop and caseSensitive off: the value SHOP arrives as
            // shop and is found, so shop is returned; Foo is not found, so defaultStateInternal is
            // returned.
            var activeChildName = defaultStateInternal;
            if(available.Contains(state)) {
                activeChildName = state;
            }

            if(!caseSensitive) {
                activeChildName = activeChildName.ToLower();
            }

            return activeChildName;
        }

        private void Listener(string state)
        {
            if(!caseSensitive) {
                state = state.ToLower();
            }

            // don't execute any animations if the state doesn't change
            if (prevState != state)
            {
                // While inactive, only prevState is updated; OnEnable later snaps the children to
                // it without animating.
                if (gameObject.activeInHierarchy)
                {
                    var activeChildName = GetActiveChildName(state);
                    // Closes start before the open, so with overlapTransitions off they sit ahead
                    // of it in transitionQueue and the new child opens only after the old one has
                    // closed.
                    foreach (Transform child in transform)
                    {
                        var childName = child.gameObject.name;
                        if(!caseSensitive) {
                            childName = childName.ToLower();
                        }

                        if (childName != activeChildName)
                        {
                            this.AnimateClose(child);
                        }
                    }
                    
                    foreach (Transform child in transform)
                    {
                        var childName = child.gameObject.name;
                        if(!caseSensitive) {
                            childName = childName.ToLower();
                        }

                        if (childName == activeChildName)
                        {
                            this.AnimateOpen(child);
                        }
                    }
                }

                prevState = state;
            }

        }

        private void AnimateOpen(Transform child)
        {
            var data = transitions[child];
            // The flags change even when a coroutine is already running for this child; that
            // coroutine reads them on its next frame, and the one started here exits at the
            // isQueued check.
            data.IsOpening = true;
            data.IsClosing = false;
            StartCoroutine(DetermineAnimation(child));
        }
        
        private void AnimateClose(Transform child)
        {
            var data = transitions[child];
            data.IsClosing = true;
            data.IsOpening = false;
            StartCoroutine(DetermineAnimation(child));
        }

        private IEnumerator DetermineAnimation(Transform child)
        {
            var childGO = child.gameObject;
            
            var anim = childGO.GetComponent<Animator>();
            var transition = transitions[child];

            /* In some cases when having overlapTransitions turned off, this
             * transition might be already running, in which case, we don't want to cause complications
             * by overlapping it
             */
            if (transition.isQueued)
            {
                yield break;
            }
            
            // We want to skip this if this transition is execute twice at the same time.
            // This is necessary since the Listener and OnEnable can potentially run at the same time.
            transition.isQueued = true;

            // Only animate children that have an animator
            if (anim != null)
            {
                transitionQueue.Enqueue(transition);

                // Each pass waits one frame; the loop ends by break once the wanted end state is
                // reached.
                while (transition.isQueued)
                {
                    // Make sure that the overlapTransitions can either queue when needed,
                    // or be ignored
                    if (!overlapTransitions && transitionQueue.Peek() != transition)
                    {
                        yield return new WaitForEndOfFrame();
                        continue;
                    }

                    // An inactive child counts as closed; open and closed both require the state's
                    // normalizedTime to have reached 1, as checked in IsInState.
                    var isClosed = !childGO.activeSelf || (anim.isInitialized && IsInState(anim, closedStateNameHash));
                    var isOpen = IsInState(anim, openStateNameHash);
                    var isAnimTransitioning = childGO.activeSelf && anim.IsInTransition(0);
                    // Use animator bool here instead of checking the state name because of how mecanim works
                    // with multple layers
                    var isOpenAskedFromAnim = anim.isInitialized && anim.GetBool(openParameterId);
                    var isMidAnimation = false;
                    if (anim.isInitialized)
                    {
                        // A normalizedTime strictly between 0 and 1 on layer 0 means a clip is
                        // still playing; for example, 0.4 is mid-animation, while 0 or 1.2 is not.
                        var normalizedTime = anim.GetCurrentAnimatorStateInfo(0).normalizedTime;
                        isMidAnimation = normalizedTime < 1f && normalizedTime > 0f;
                    }

                    if (transition.IsOpening)
                    {
                        if (!childGO.activeSelf)
                        {
                            childGO.SetActive(true);
                        }

                        // Check to see if destination is already reached or transitioning
                        if (!isMidAnimation)
                        {
                            // Reaching the opened state clears IsOpening and leaves the loop.
                            if (isOpen)
                            {
                                transition.IsOpening = false;
                                break;
                            }

                            if (!isOpenAskedFromAnim)
                            {
                                anim.SetBool(openParameterId, true);
                            }
                        }
                        else if (isMidAnimation && !letAllAnimationsComplete && !isOpenAskedFromAnim)
                        {
                            // if we're mid-transition and the request changed, we need to update
                            anim.SetBool(openParameterId, true);
                        }
                    }
                    else if (transition.IsClosing)
                    {
                        if (!childGO.activeSelf)
                        {
                            // An inactive child is already hidden, so closing has nothing to
                            // animate.
                            break;
                        }

                        if (!isMidAnimation)
                        {
                            if (isClosed)
                            {
                                transition.IsClosing = false;
                                if (disableChildrenAfterClose)
                                {
                                    childGO.SetActive(false);
                                }
                                break;
                            }

                            if (isOpenAskedFromAnim)
                            {
                                anim.SetBool(openParameterId, false);
                            }
                        }
                        else if (isMidAnimation && !letAllAnimationsComplete)
                        {
                            // if we're mid-transition and the request changed, we need to update
                            if (isOpenAskedFromAnim)
                            {
                                anim.SetBool(openParameterId, false);
                            }
                        }
                    }

                    yield return new WaitForEndOfFrame();
                }

                // Dequeue removes the head of the queue, which with overlapTransitions off is this
                // transition.
                transitionQueue.Dequeue();
                // Clearing isQueued lets the next request for this child start a new coroutine.
                transition.isQueued = false;
            }
            else
            {
                // Just turn the whole thing on
                if (transition.IsClosing)
                {
                    // Without an Animator, the child is switched at once and all flags, isQueued
                    // included, are cleared.
                    child.gameObject.SetActive(false);
                }
                else if (transition.IsOpening)
                {
                    child.gameObject.SetActive(true);
                }

                transition.ClearFlags();
            }
        }

        /// <summary>
        /// True only once the layer 0 state has this short name and has played through at least
        /// once (normalizedTime of 1 or more); false before the Animator is initialized.
        /// </summary>
        private static bool IsInState(Animator anim, int stateHash)
        {
            if (!anim.isInitialized)
            {
                return false;
            }
            
            var curState = anim.GetCurrentAnimatorStateInfo(0);
            return curState.shortNameHash == stateHash  && curState.normalizedTime >= 1f;
        }

        /// <summary>
        /// Waits for the animation of the given animator to get to the given state.
        /// </summary>
        IEnumerator WaitForState(Animator anim, int stateHash)
        {
            // Returns at once if the state is already reached; otherwise it waits out any layer 0
            // transition and then checks again each frame until IsInState holds.
            if (IsInState(anim, stateHash))
            {
                yield break;
            }

            while (anim.IsInTransition(0))
            {
                yield return new WaitForEndOfFrame();
            }

            while (!IsInState(anim, stateHash))
            {
                 yield return new WaitForEndOfFrame();
            }
        }

        private void OnEnable()
        {
            // Skipped when there were no children at Awake.
            if (transitions.Count > 0)
            {
                Initialize();
            }
        }

        private void Initialize()
        {
            // Coroutines stop when the GameObject is deactivated, which leaves their entries in
            // the queue and isQueued set; clearing the queue here and the flags in InitializeChild
            // lets new transitions run.
            transitionQueue.Clear();
            foreach (Transform child in transform)
            {
                InitializeChild(child);
            }
        }
        
        private void InitializeChild(Transform child)
        {
            var childGO = child.gameObject;
            var anim = childGO.GetComponent<Animator>();
            var transition = transitions[child];
            var childName = child.gameObject.name;
            if(!caseSensitive) {
                childName = childName.ToLower();
            }
            // A child is open when its name matches the child chosen for prevState; all others are
            // closed.
            var isOpen = childName == GetActiveChildName(prevState);
            
            if (anim != null)
            {
                if (isOpen)
                {
                    if (!childGO.activeSelf)
                    {
                        childGO.SetActive(true);
                    }
                    anim.SetBool(openParameterId, isOpen);
                    // A zero-length CrossFade with a time offset of 1 jumps to the end of the
                    // opened clip, so IsInState reports the state as reached at once.
                    anim.CrossFade(openStateNameHash, 0f, -1, 1f, 1f);
                }
                else
                {
                    // The closed jump is applied only to an initialized Animator; the child is
                    // still deactivated when disableChildrenAfterClose is set.
                    if (anim.isInitialized)
                    {
                        anim.SetBool(openParameterId, isOpen);
                        anim.CrossFade(closedStateNameHash, 0, -1, 1f, 1f);
                    }
                    if (disableChildrenAfterClose)
                    {
                        childGO.SetActive(false);
                    }
                }
            }
            else
            {
                childGO.SetActive(isOpen);
            }
            transition.ClearFlags();
        }
    }
}
