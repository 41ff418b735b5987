using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LORVIBEX.UI
{
    public class ExampleTextInputVB : MonoBehaviour, IPropReceiver
    {
        public DataPath variable;
        public bool onlyChangeOnEndEdit;
        
        public Props props { get; set; }
        private InputField inputField;

        private void Awake()
        {
            inputField = GetComponent<InputField>();
            
            Props.Inject(this);
            inputField.onValueChanged.AddListener(OnStringChanged);
            inputField.onEndEdit.AddListener(OnEndEdit);
            props.AddListener<string>(variable, OnExternalStringChange);
        }

        /// <summary>
        /// Tab moves focus to the Selectable below this field, or clears focus when there is none.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                // Getting the selected GameObject
                var go = EventSystem.current.currentSelectedGameObject;
                if (go == null)
                {
                    return;
                }
                // Getting the selectable component off it
                if (!go.TryGetComponent(out Selectable selectable))
                {
                    return;
                }

                // Is it not the same selectable as the one we're on? Return
                if (selectable != inputField)
                {
                    return;
                }
                // Get the selectable component the selectable is pointing at
                if (selectable.FindSelectableOnDown() is var next && next != null)
                {
                    // set it as the next one
                    next.Select();
                }
                else
                {
                    // Otherwise, no more targets, so deselect
                    // Note: this was done because there were instances where submitting the final inputfield 
                    // and setting the focus to nothing results in 2 updates of inputfields.
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }

        /// <summary>
        /// Pushes every keystroke unless the field is set to update only on end of edit.
        /// </summary>
        private void OnStringChanged(string text)
        {
            if (!onlyChangeOnEndEdit)
            {
                props.Set(variable, text);
            }
        }

        /// <summary>
        /// Pushes once when editing ends, such as on submit or on losing focus.
        /// </summary>
        private void OnEndEdit(string text)
        {
            if (onlyChangeOnEndEdit)
            {
                props.Set(variable, text);
            }
        }

        private void OnExternalStringChange(string newValue)
        {
            // SetTextWithoutNotify stops an external update from firing onValueChanged and writing
            // the same value back to props.
            inputField.SetTextWithoutNotify(newValue);
        }
    }
}
