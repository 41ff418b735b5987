using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

using App.Text;
using LORVIBEX.Unity;
using UnityEngine;

namespace LORVIBEX.UI
{
  public partial class Props
  {
    /// <summary>
    /// Records one registered listener so it can be re-attached to a new Props or removed later.
    /// </summary>
    private interface IListenerBinding
    {
      string Key { get; set; }
      Props Owner { get; set; }
      void Attach(Props parent);
      void Detach();
      bool Matches(object other);
    }
    private class ParameterlessListener : IListenerBinding
    {
      public Action Callback;

      public string Key { get; set; }
      public Props Owner { get; set; }

      public ParameterlessListener(Action callback)
      {
        this.Callback = callback;
      }

      public void Attach(Props parent)
      {
        // Attach goes through AddListener with its default init, so the callback fires once with
        // the value under the new scope.
        parent.AddListener(Key, Callback);
      }
      public void Detach()
      {
        Owner.RemoveListener(Key, Callback);
      }

      public bool Matches(object other)
      {
        // Matched by delegate equality, which means the same target and method.
        return Callback == (other as Action);
      }
    }
    private partial class GenericListener<T> : IListenerBinding
    {
      public Action<T> ValueHandler;
      public Action<T, T> PairHandler;

      public string Key { get; set; }
      public Props Owner { get; set; }

      public GenericListener(Action<T> listener)
      {
        this.ValueHandler = listener;
      }
      public GenericListener(Action<T, T> deltaListener)
      {
        this.PairHandler = deltaListener;
      }


      public void Attach(Props parent)
      {
        if (ValueHandler != null)
          parent.AddListener(Key, ValueHandler);
        if (PairHandler != null)
          parent.AddListener(Key, PairHandler);
      }
      public void Detach()
      {
        if (ValueHandler != null)
          this.Owner.RemoveListener(Key, ValueHandler);
        if (PairHandler != null)
          this.Owner.RemoveListener(Key, PairHandler);
      }

      public bool Matches(object other)
      {
        // Matched by delegate equality on whichever handler is set, as DSListenerDummyReceiver.Matches.
        if (ValueHandler != null && ValueHandler.Equals(other))
          return true;
        return PairHandler != null && PairHandler.Equals(other);
      }
    }
    /// <summary>
    /// Key caches at most this many resolved keys per Props.
    /// </summary>
    private const int cachePathSize = 20;
    private string path = null;
    private Dictionary<string, string> propMap = null;
    /// <summary>
    /// Keyed by the unresolved key, so that moving to a new Props resolves it again against the new
    /// scope.
    /// </summary>
    private Dictionary<string, List<IListenerBinding>> listenerMap = new Dictionary<string, List<IListenerBinding>>();


    /// <summary>
    /// Caches resolved keys. The scope never changes after construction, so a cached entry stays
    /// valid.
    /// </summary>
    private Dictionary<string, string> cachedPaths = new Dictionary<string, string>();
    ////CONSTRUCTORS//////////////////////////////////////////////////////////////////////
    protected Props()
    {
    }
    /// <summary> Constructs a new Props based on string path </summary>
    /// <param name="path">	Full pathname to the path. </param>

    public Props(string _path)
    {
      path = _path;
    }

    //You can create a complex rename here. Key used by the map is a shortened alias from id, the value is the target path.
    /// <summary>	Convert a Map&lt;string,string&gt; of &lt; id, path &gt; to a collection of props.	</summary>
    /// <param name="_map">	The Map&lt;string,string&gt; of &lt; id, path &gt;	 </param>
    public Props(Dictionary<string, string> _map)
    {
      propMap = new Dictionary<string, string>();
      foreach (var item in _map)
      {
        // Each alias is stored wrapped in the prop prefix and the separator, so Key can match both
        // "alias.rest" and the bare alias.
        propMap.Add(StringTable.GetString35() + item.Key + StringTable.GetString0(), item.Value);
      }
    }
    ////PRIVATE METHODS//////////////////////////////////////////////////////////////////////
    /// <summary> Transfer the current props object to a new Props object. </summary>
    /// <param name="other"> The other Props object. </param>

    public void TransferFrom(Props other)
    {
      // Each binding is added again to the new Props with its original unresolved key. The old
      // Props still holds its own bindings until RemoveAll runs.
      foreach (var bindings in other.listenerMap.Values)
      {
        foreach (var binding in bindings)
        {
          binding.Attach(this);
        }
      }
    }

    /// <summary> Returns a key from a key. Can be used to traverse path hierarchies.
    /// For example Props props = dataStore.GetProps("my:data:path.to");
    /// string abs = props.Key("my:data:path.to.index.pos");
    /// string rel = props.Key("not:my:data:path.to.index.pos");
    /// abs would equal "my:data:path.to.index.pos"
    /// rel would equal "not:my:data:path.to.index.pos"
    /// </summary>
    /// <param name="key"> The DataStore key. If the key starts with the prop prefix it is resolved against this object's path; any other key is returned unchanged.
    /// </param>
    /// <returns>
    /// Full path to the object in the data store.
    /// </returns>
    public string Key(string key)
    {
      // Without a scope every key stays as it is, and nothing is cached.
      if (string.IsNullOrEmpty(path) && propMap == null)
        return key;

      if (cachedPaths.ContainsKey(key))
      {
        return cachedPaths[key];
      }

      string finalKey = key;
      // Only keys with the prop prefix, or exactly the root token, are resolved. Any other key is
      // already absolute.
      if (key.StartsWith(StringTable.GetString35()) || key == StringTable.GetString36())
      {
        if (propMap != null)
        {
          foreach (KeyValuePair<string, string> kvpair in this.propMap)
          {
            // The first alias in dictionary order that matches wins. Example: alias entry "Pid."
            // with target "X.Y" turns "Pid.z" into "X.Y.z" and the bare "Pid" into "X.Y".
            if (key.StartsWith(kvpair.Key) || key == kvpair.Key.Substring(0, kvpair.Key.Length - 1))
            {
              // The substring starts one character before the end of the alias, which keeps the
              // separator after the target.
              finalKey = kvpair.Value + key.Substring(kvpair.Key.Length - 1, key.Length - (kvpair.Key.Length - 1));
              break;
            }
          }
        }
        else
          finalKey = path + key.Substring(StringTable.GetString36().Length, key.Length - StringTable.GetString36().Length);
      }

      // Once the cache is full, further keys are resolved on every call without being stored. The
      // warning is logged only once, when the cache becomes full.
      if (cachedPaths.Count < cachePathSize)
      {
        cachedPaths.Add(key, finalKey);
        if (cachedPaths.Count == cachePathSize)
        {
          Platform.Instance.logger.Warning(StringTable.GetString37());
        }
      }
      return finalKey;
    }

    //Make sure you always call RemoveAll() before switching out to a new Props Object!

    ////LISTENERS//////////////////////////////////////////////////////////////////////

    /// <summary>	Add a listener that's called when a datapath value changes. Call this function after game is done processing the first time 	 </summary>
    /// <param name="key">	The identifier of the value to listen for.	 </param>
    /// <param name="listener">	The method to call when this datapath changes.	</param>
    /// <param name="init">  by default it will activate when first added, so that we are in sync with a default value set in the game data		</param>
    public void AddListener(string key, Action listener, bool init = true)
    {
      // The store is given the resolved key, while the map keeps the raw key so the listener can
      // be moved to a new scope.
      DataStore.Instance.AddListener(Key(key), listener, init);
      addListenerToMap(key, new ParameterlessListener(listener));
    }

    /// <summary>	Same as add listeter but this listener takes the value of the datapath as its parameter.	 </summary>
    /// <typeparam name="T">	 Type of the data object. 	 </typeparam>
    /// <param name="key">	 	The identifier of the value to listen for.	 	</param>
    /// <param name="listener">	The method to call when this datapath changes.	</param>
    /// <param name="init">  by default it will activate when first added, so that we are in sync with a default value set in the game data		</param>
    public void AddListener<T>(string key, Action<T> listener, bool init = true)
    {
      DataStore.Instance.AddListener<T>(Key(key), listener, init);
      addListenerToMap(key, new GenericListener<T>(listener));
    }

    /// <summary> Same as add listeter but this listener takes the value of the datapath as its parameter and the old value of the datapath as its second parameter.
    /// Example: 
    /// old / new
    /// "Some Value" / "New Value". </summary>
    /// <typeparam name="T"> Type of the data object. </typeparam>
    /// <param name="key"> The datapath identifier of the value to listen for </param>
    /// <param name="listener"> The method to call when this datapath changes. </param>
    /// <param name="init">  by default it will activate when first added, so that we are in sync with a default value set in the game data		</param>
    public void AddListener<T>(string key, Action<T, T> listener, bool init = true)
    {
      DataStore.Instance.AddListener<T>(Key(key), listener, init);
      addListenerToMap(key, new GenericListener<T>(listener));
    }

    private void addListenerToMap(string key, IListenerBinding binding)
    {
      binding.Key = key;
      binding.Owner = this;

      if (!listenerMap.ContainsKey(key))
        listenerMap.Add(key, new List<IListenerBinding>());
      listenerMap[key].Add(binding);
    }

    //Return data value.
    /// <summary>	Gets the value of a datapath. 	 </summary>
    /// <typeparam name="T">	 The type of the object at the datapath address. 	 </typeparam>
    /// <param name="key">	 The datapath identifier. 	 </param>
    /// <returns>	The value of an object in the datastore.	 </returns>
    public T Get<T>(string key)
    {
      // All reads and writes go through Key, so keys relative to this scope become absolute store
      // paths.
      return DataStore.Instance.Get<T>(Key(key));
    }

    /// <summary>	Removes the listener. 	 </summary>
    /// <param name="key">	 The datapath identifier.	 </param>
    /// <param name="onChange">	 The method that was being used to listen to this datapath.	 </param>
    public void RemoveListener(string key, Action onChange)
    {
      DataStore.Instance.RemoveListener(Key(key), onChange);
      removeListenerFromMap(key, onChange);
    }

    /// <summary>	Removes the listener. 	 </summary>
    /// <typeparam name="T">	 The type of the object at the datapath address. 	 </typeparam>
    /// <param name="key">	 The datapath identifier.	 </param>
    /// <param name="onChange">	 The method that was being used to listen to this datapath.	 </param>
    public void RemoveListener<T>(string key, Action<T> listener)
    {
      DataStore.Instance.RemoveListener(Key(key), listener);
      removeListenerFromMap(key, listener);
    }

    /// <summary> Removes the listener. instance a 
    /// listener previously added had two arguments T::data and T::oldData. It will remove the IU event listener. </summary>
    /// <typeparam name="T"> The type of the object at the datapath address. </typeparam>
    /// <param name="key"> The datapath identifier. </param>
    /// <param name="onChange"> The method that was being used to listen to this datapath. </param>
    public void RemoveListener<T>(string key, Action<T, T> listener)
    {
      DataStore.Instance.RemoveListener(Key(key), listener);
      removeListenerFromMap(key, listener);
    }

    /// <summary>	Returns all ids in a dictionary or array. For example if "Event.Groups" contains groups of 
    /// data: 
    /// { "0": ..., "1678": ..., "34313": ...}</summary>
    /// <param name="key">	 The path to a list or dictionary.	 </param>
    /// <returns>	An array of ids.	 </returns>
    public string[] GetElementIds(string key)
    {
      return DataStore.Instance.GetElementIds(Key(key));
    }
    /// <summary>
    /// Removes the all listeners. Call before or after you finish with the LORVIBEX.UI.Props object.
    /// </summary>
    /// EXAMPLE:
    /// void OnDestroy(){
    ///    props.RemoveAll();
    /// }
    public void RemoveAll()
    {
      // Copies the bindings first, because Detach takes them out of listenerMap during the loop.
      var bindings = new List<IListenerBinding>();
      foreach (var l in listenerMap.Values)
      {
        bindings.AddRange(l);
      }
      foreach (var binding in bindings)
        binding.Detach();
    }
    private void removeListenerFromMap(string key, object other)
    {
      IListenerBinding matchedBinding = null;
      // listenerMap[key] throws if nothing was ever added under this key.
      foreach (var binding in listenerMap[key])
      {
        if (binding.Matches(other))
        {
          matchedBinding = binding;
          break;
        }
      }
      // When nothing matches, matchedBinding is null and the list is left unchanged.
      listenerMap[key].Remove(matchedBinding);
      // Empty lists are dropped so that TransferFrom and RemoveAll only see live bindings.
      if (listenerMap[key].Count == 0)
        listenerMap.Remove(key);
    }
    ////PROXY/////////////////////////////////////////////////////////////////////////////

    public void Set(string key, object value)
    {
      DataStore.Instance.Set(Key(key), value);
    }

    public void Set<T>(string key, Func<T> value)
    {
      DataStore.Instance.Set<T>(Key(key), value);
    }

    /// <summary> Get an replaced datapath </summary>
    /// <param name="key">	Path in local format to the value from. </param>
    /// <returns>	Path in absolute format to the value from. </returns>
    public string GetAddress(string key)
    {
      return Key(key);
    }

    ////STATICS/////////////////////////////////////////////////////////////////////////////

    /// <summary> Injects props on a gameobject </summary>
    /// <param name="dataListener"> </param>
    public static void Inject(IPropReceiver dataListener)
    {
      // A receiver that is not a Component gets the default root scope.
      var targetObject = dataListener as Component;
      Props nextProps;
      if (targetObject == null)
        nextProps = Props.GetPropProvider(null);
      else
      {
        nextProps = Props.GetPropProvider(targetObject);
      }

      // The new Props is assigned first. Listeners are then copied onto it before the old Props
      // removes its own from the store.
      Props prevProps = dataListener.props;
      dataListener.props = nextProps;
      if (prevProps != null)
      {
        nextProps.TransferFrom(prevProps);
        prevProps.RemoveAll();
      }
    }

    /// <summary> Get the nearest Component of Type T. </summary>
    /// <typeparam name="T"> Generic type parameter. </typeparam>
    /// <param name="component"> The component. </param>
    /// <returns>
    /// The found nearest component.
    /// </returns>
    public static T GetNearestComponent<T>(Component component) where T : class
    {
      T returnComponent = default;
      var curTransform = component.transform;
      // Looks at the starting object, then at each ancestor, and stops at the first match.
      do
      {
        var list = new List<T>();
        curTransform.GetComponents(list);
        var count = list.Count - 1;

        var dataProvider = component as T;
        if (dataProvider != null && list.Contains(dataProvider))
        {
          // On the starting object, only components listed before the given one count, so a
          // provider never finds itself.
          count = list.IndexOf(dataProvider) - 1;
        }
        if (count >= 0)
          returnComponent = list[count];

        curTransform = curTransform.parent;
      } while (returnComponent == null && curTransform != null);

      return returnComponent;
    }

    /// <summary> Gets prop provider. </summary>
    /// <param name="targetObject"> The target object. </param>
    /// <returns>
    /// The prop provider.
    /// </returns>
    public static Props GetPropProvider(UnityEngine.Object targetObject)
    {
      // The explicit != null check also rejects destroyed Unity objects, which are non-null
      // references that compare equal to null.
      if (targetObject is Component component && component != null)
      {
        var nearestProvider = Props.GetNearestComponent<PropProvider>(component);
        // Each provider builds a new Props on every call.
        if (nearestProvider != null)
          return nearestProvider.GetProps();
      }
      return new Props(StringTable.GetString38());
    }

    /// <summary> Applies a PropProvider to the GameObject; Given parent gameobject will set the children gameobjects to the intended prop path </summary>
    /// <param name="parent"> The gameobject on which to add PropProvider </param>
    /// <param name="path"> The property path in str form </param>
    [Obsolete("SetPropProviderParent, please use SetPropProvider instead.")]
    public static void SetPropProviderParent(GameObject parent, string path)
    {
      Props.SetPropProvider(parent, path);
    }

    /// <summary> Applies a PropProvider to the GameObject; Given parent gameobject will set the children gameObject's to the intended prop path. </summary>
    /// <param name="parent"> The gameobject on which to add PropProvider </param>
    /// <param name="keyMap"> A collection of key-string pairs. string is the path </param>
    [Obsolete("SetPropProviderParent, please use SetPropProvider instead.")]
    public static void SetPropProviderParent(GameObject parent, Dictionary<string, string> keyMap)
    {
      Props.SetPropProvider(parent, keyMap);
    }

    /// <summary> Applies a PropProvider to the GameObject; Given parent gameobject will set the children gameobjects to the intended prop path </summary>
    /// <param name="parent"> The gameobject on which to add PropProvider </param>
    /// <param name="path"> The property path in str form </param>

    public static void SetPropProvider(GameObject parent, string path)
    {
      // Reuses an existing provider, so calling this again just changes its path and re-injects
      // its children.
      if (!parent.TryGetComponent(out PropProvider propProvider))
        propProvider = parent.AddComponent<PropProvider>();
      propProvider.SetPath(path);
    }

    /// <summary> Applies a PropProvider to the GameObject; Given parent gameobject will set the children gameObject's to the intended prop path. </summary>
    /// <param name="parent"> The gameobject on which to add PropProvider </param>
    /// <param name="keyMap"> A collection of key-string pairs. string is the path </param>
    public static void SetPropProvider(GameObject parent, Dictionary<string, string> keyMap)
    {
      // Switches the provider to MULTI_VALUE.
      if (!parent.TryGetComponent(out PropProvider propProvider))
        propProvider = parent.AddComponent<PropProvider>();
      propProvider.SetKeys(keyMap);
    }

    public override string ToString()
    {
      if (propMap != null)
      {
        var strBuilder = new System.Text.StringBuilder();
        foreach (var kvp in propMap)
        {
          // Shows each alias, its target and the path the alias resolves to, one line each.
          var pathValue = this.Key(kvp.Key);
          strBuilder.AppendLine(kvp.Key + StringTable.GetString39() + kvp.Value + StringTable.GetString39() + pathValue);
        }
        return strBuilder.ToString();
      }

      if (!string.IsNullOrEmpty(path))
        return StringTable.GetString40() + path;
      return StringTable.GetString41();
    }
  }
}
