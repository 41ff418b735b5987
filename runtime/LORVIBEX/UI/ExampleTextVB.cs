using UnityEngine;
using UnityEngine.UI;

namespace LORVIBEX.UI
{
    /// <summary>
    /// This class shows how to attach variable bindings to Unity props, and use those props to update UI elements (like
    /// changing the text.)
    /// This provides experimental prototyping capabilities to add data-bindings to Syncer objects for <em>quick</em>
    /// variable-driven user interfaces.
    /// </summary>
    public class ExampleTextVB : MonoBehaviour, IPropReceiver
    {
        /// <summary>
        /// The path to which the listener will attach - each update will set the text to `props[variable]`.
        /// </summary>
        public DataPath variable;
        /// <summary>
        /// Each replacement fills the matching {i} placeholder in the text of variable.
        /// </summary>
        public DataPath[] replacements;

        public Props props { get; set; }

        private void Awake()
        {
            Props.Inject(this);
            // A change to the main text or to any replacement reformats the whole string.
            props.AddListener(variable, Listener);
            if (replacements != null && replacements.Length > 0)
            {
                for (var i = 0; i < replacements.Length; i++)
                {
                    props.AddListener(replacements[i], Listener);
                }
            }
        }

        private void Listener()
        {
            var text = props.Get<string>(variable);
            if (replacements != null && replacements.Length != 0)
            {
                var replacementValues = new object[replacements.Length];
                for (var i = 0; i < replacements.Length; i++)
                {
                    replacementValues[i] = props.Get<string>(replacements[i]);
                }
                // With "{0}/{1}" and replacements "3" and "5", the text becomes "3/5";
                // string.Format throws if the text uses a placeholder index past the last
                // replacement.
                text = string.Format(text, replacementValues);
            }
            GetComponent<Text>().text = text;
        }
    }
}
