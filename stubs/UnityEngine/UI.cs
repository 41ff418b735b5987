// Stand-in for the Unity engine: UnityEngine.UI (Selectable, InputField, Text, Image), UnityEngine.EventSystems
// (EventSystem) and UnityEngine.Events (UnityEvent, UnityAction), with the members the project calls. Nothing is
// drawn. Selection behaves as Unity's: EventSystem.SetSelectedGameObject deselects the old selection (an
// InputField being edited then fires onEndEdit) and selects the new one. Without layout, automatic navigation
// takes the next enabled Selectable in the order they were enabled; explicit navigation is as set.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Runtime listeners are not serialized (Instantiate gives the copy none), as in Unity.</summary>
    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        /// <summary>
        /// Removes only the first matching listener added, where Unity removes every runtime
        /// listener with the same target and method.
        /// </summary>
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        public void RemoveAllListeners() => m_Calls.Clear();
        public void Invoke(T0 arg0)
        {
            foreach (var call in m_Calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        GameObject m_CurrentSelected;
        bool m_SelectionGuard;

        public static EventSystem current
        {
            get => s_Systems.Count > 0 ? s_Systems[0] : null;
            set
            {
                int index = s_Systems.IndexOf(value);
                if (index > 0)
                {
                    s_Systems.RemoveAt(index);
                    s_Systems.Insert(0, value);
                }
                else if (index < 0)
                    Debug.LogError("Failed setting EventSystem.current to unknown EventSystem " + value);
            }
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_SelectionGuard;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                Send(m_CurrentSelected, false);
                m_CurrentSelected = selected;
                Send(m_CurrentSelected, true);
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        /// <summary>
        /// Only Selectable components hear the select and deselect here. In Unity, every active and
        /// enabled component that handles those events hears them.
        /// </summary>
        static void Send(GameObject go, bool select)
        {
            if (go == null) return;
            foreach (var s in go.GetComponents<Selectable>())
                if (s.isActiveAndEnabled)
                {
                    if (select) s.OnSelect();
                    else s.OnDeselect();
                }
        }

        protected virtual void OnEnable() => s_Systems.Add(this);
        protected virtual void OnDisable() => s_Systems.Remove(this);
    }
}

namespace UnityEngine.UI
{
    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        [SerializeField] Mode m_Mode;
        [SerializeField] Selectable m_SelectOnDown;
        public Mode mode { get => m_Mode; set => m_Mode = value; }
        public Selectable selectOnDown { get => m_SelectOnDown; set => m_SelectOnDown = value; }
        public static Navigation defaultNavigation => new Navigation { m_Mode = Mode.Automatic };
    }

    public class Selectable : MonoBehaviour
    {
        static readonly List<Selectable> s_Selectables = new List<Selectable>();
        [SerializeField] Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] bool m_Interactable = true;

        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        public virtual Selectable FindSelectableOnDown()
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit) return m_Navigation.selectOnDown;
            if ((m_Navigation.mode & Navigation.Mode.Vertical) == 0) return null;
            for (int i = s_Selectables.IndexOf(this) + 1; i < s_Selectables.Count; i++)
                if (s_Selectables[i].m_Interactable && s_Selectables[i].m_Navigation.mode != Navigation.Mode.None)
                    return s_Selectables[i];
            return null;
        }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        internal virtual void OnSelect() { }
        internal virtual void OnDeselect() { }

        protected virtual void OnEnable() => s_Selectables.Add(this);
        protected virtual void OnDisable() => s_Selectables.Remove(this);
    }

    public class InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();

        /// <summary>Setting it fires onValueChanged when the text changes.</summary>
        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        void SetText(string value, bool sendCallback)
        {
            // Stores the text as given, with null becoming empty. Unity's InputField also drops
            // null characters, applies the line type and character validation, and truncates to
            // the character limit.
            if (m_Text == value) return;
            m_Text = value ?? "";
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }

        /// <summary>True while selected (being edited); deselecting ends the edit and fires onEndEdit.</summary>
        public bool isFocused { get; private set; }

        internal override void OnSelect() => isFocused = true;
        internal override void OnDeselect()
        {
            if (!isFocused) return;
            isFocused = false;
            m_OnEndEdit.Invoke(m_Text);
        }
    }

    public class Text : MonoBehaviour
    {
        [SerializeField] protected string m_Text = string.Empty;
        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }
    }

    public class Image : MonoBehaviour
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;
        [NonSerialized] Sprite m_OverrideSprite;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        /// <summary>Reads back the sprite shown: the override, or else sprite.</summary>
        public Sprite overrideSprite
        {
            get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite;
            set => m_OverrideSprite = value;
        }
        public Color color { get => m_Color; set => m_Color = value; }
    }
}
