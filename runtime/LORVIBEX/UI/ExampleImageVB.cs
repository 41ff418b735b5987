using UnityEngine;
using UnityEngine.UI;

namespace LORVIBEX.UI
{
    /// <summary>
    /// This class shows how to attach variable bindings to Unity props, and use those props to update UI elements (like
    /// changing the image.)
    /// This provides experimental prototyping capabilities to add data-bindings to Syncer objects for <em>quick</em>
    /// variable-driven user interfaces.
    /// </summary>
    public class ExampleImageVB : MonoBehaviour, IPropReceiver
    {
        /// <summary>
        /// The path to which the listener will attach - each update will set the image to `props[variable]`.
        /// </summary>
        public DataPath variable;

        public Props props { get; set; }

        private void Awake()
        {
            Props.Inject(this);
            props.AddListener<string>(variable, Listener);
        }

        /// <summary>
        /// An unknown id yields null, which clears overrideSprite and shows the Image's base sprite
        /// again.
        /// </summary>
        private void Listener(string spriteId)
        {
            var image = GetComponent<Image>();
            var sprite = ExampleImageManager.GetSprite(spriteId);
            image.overrideSprite = sprite;
        }
    }
}
