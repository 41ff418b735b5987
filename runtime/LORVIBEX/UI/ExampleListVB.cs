/*
 * Rebuilds the children of this object from the element ids under a props path. Each time the path
 * changes, every child except the item template is destroyed, and the ids and the template are
 * handed to the PropMapper on the same object. Subclasses can narrow the ids through FilterIds and
 * add setup through Initialize.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORVIBEX.UI
{
    /// <summary>
    /// This is a simple example of a djangoesque templating engine, used to template list items based
    /// off a variable in game state.
    /// </summary>
    [RequireComponent(typeof(PropMapper))]
    public class ExampleListVB : MonoBehaviour, IPropReceiver
    {
        public DataPath variable;
        public GameObject item;
        
        public Props props { get; set; }

        private void Awake()
        {
            // The template is hidden only when it is a direct child, so it does not show up as a
            // list entry itself.
            if (item.transform.parent == transform)
            {
                item.SetActive(false);
            }

            Props.Inject(this);
            props.AddListener(variable, Redraw);
            Initialize();
        }

        protected void Redraw()
        {
            var ids = props.GetElementIds(variable);
            Listener(ids);
        }
        
        private void Listener(IEnumerable<string> ids)
        {
            // Remove old list content
            foreach (Transform child in transform)
            {
                // The template is kept because it is passed to PropMapper.Map on every redraw.
                if (child.gameObject != item)
                {
                    Destroy(child.gameObject);
                }
            }
            
            // Re add all item wrappers
            var filteredIds = FilterIds(ids);
            if (GetComponent<PropMapper>() != null)
            {
                GetComponent<PropMapper>().Map(filteredIds, item);
            }
            else
            {
                Debug.LogError($"Error in {GetType()} {gameObject.name}. Could not find component {typeof(PropMapper)}");
            }
        }

        protected virtual IEnumerable<string> FilterIds(IEnumerable<string> ids)
        {
            return ids;
        }

        protected virtual void Initialize()
        {
        }
    }
}
