using App.Text;
using LORVIBEX.UI.AutoComplete;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LORVIBEX.UI
{
  //PropProvider is a script that can be attached to any valid GameObject to provide a parent to its children with formatted database prop addresses.
  //While you can manually construct a Props                    object and inject it, If you do so you won't receive nessisary executions when replacements or the path are updated.
  public class PropProvider : MonoBehaviour, IPropReceiver, IPropAutoComplete
  {
    ////DATA PATHS//////////////////////////////////////////////////////////////////////
    /// <summary> PathType lets us define two different methods of replacing datapaths.
    /// The simple method will replace any data paths given in the simple string, with propmap[].target
    /// The complex method will replace any data paths in a propmap that matches a string, with propmap[].target
    /// The speed difference between the two are pretty extreme, since the simple method gets the value ONCE and applies it to all prop references..
    /// The complex method requires a lookup with the path for every entry. This is definitely slower when there are mulitple props using the same parent."
    /// </summary>
    public enum Complexity
    {
      /// <summary> The simple method will replace any data paths given in the simple string, with propmap[].target. Fastest </summary>
      SIMPLE,
      /// <summary>	 The complex method will replace any data paths in a propmap that matches a string, with propmap[].target.  Slower </summary>
      MULTI_VALUE
    }

    /// <summary>
    /// Path pattern for SIMPLE mode. It may contain replacement symbols, which are filled in from
    /// the data store.
    /// </summary>
    [SerializeField] private string path = null;

    [System.Serializable]
    public class PropMap
    {
      public string id;
      public string target;
    }
    public PropMap[] propmap;
    /// <summary>
    /// Data paths whose current string values are substituted for the indexed symbols in path or
    /// propmap targets.
    /// </summary>
    public DataPath[] replacements;
    public Complexity PathType { get { return complexity; } }
    public Complexity complexity = Complexity.SIMPLE;

    public string Simple { get { return path; } }
    public PropMap[] Propmap
    {
      get
      {
        if (propmap == null)
          return new PropMap[0];

        return propmap;
      }
    }

    /// <summary> Symbols are aliases for certain values. Primarily used in debugging LORVIBEX.UI.  </summary>
    public ICollection<string> Symbols
    {
      get
      {
        // While playing, uses the copy that has listeners, so each symbol index matches
        // prevReplacements. In the editor, reads the serialized array.
        var res = prevReplacements;
        if (!Application.isPlaying)
          res = replacements;
        if (res == null)
          return new string[0];

        string[] ids = new string[res.Length];
        for (int j = 0; j < res.Length; j++)
        {
          // Symbol j stands for replacements[j]. Other methods rely on this index pairing.
          ids[j] = StringTable.GetString278() + j.ToString() + StringTable.GetString279();
        }
        return ids;
      }
    }
    /// <summary>
    /// Maps each symbol to the current store value of its replacement path. It is rebuilt on every
    /// change.
    /// </summary>
    private Dictionary<string, string> replacementValues = new Dictionary<string, string>();

    /// <summary> Convinence class. Maps from id to path </summary>
    private Dictionary<string, string> map;
    /// <summary> Cached replaced path </summary>
    private DataPath replacedPath;
    /// <summary> Cached Returns the replaced prop map </summary>
    private Dictionary<string, string> replacedMap;

    /// <summary>
    /// Scope inherited from the nearest provider above. Child paths are resolved through it.
    /// </summary>
    public Props props { get; set; }

    private DataPath[] prevReplacements;

    private void Awake()
    {
      // Inject must run first, because SetReplacements below calls props.AddListener.
      Props.Inject(this);
      if (complexity == Complexity.MULTI_VALUE)
      {
        map = new Dictionary<string, string>();
        // Built only in MULTI_VALUE mode. A null map means SIMPLE everywhere else in this class.
        // Duplicate ids throw.
        foreach (var entry in propmap)
        {
          map.Add(entry.id, entry.target);
        }
      }

      SetReplacements(replacements);
      UpdateChildren();
    }

    public void SetReplacements(DataPath[] newReplacements)
    {
      //Now we need to call RemoveListener on the old prev list. We will add our current list later
      if (prevReplacements != null)
      {
        for (int i = 0; i < prevReplacements.Length; i++)
        {
          // Listeners are removed with the same paths they were added with. That is why
          // prevReplacements keeps its own copy.
          props.RemoveListener(prevReplacements[i], OnReplacementsChanged);
        }
      }
      if (newReplacements != null)
      {
        // Copies the array so that later edits to the caller's array cannot change which listeners
        // get removed next time.
        prevReplacements = newReplacements.ToArray();
        for (int i = 0; i < prevReplacements.Length; i++)
        {
          // init is false, and one explicit OnReplacementsChanged call follows, so the update runs
          // once, not once per path.
          props.AddListener(prevReplacements[i], OnReplacementsChanged, false);
        }
      }
      else
      {
        prevReplacements = null;
      }
      OnReplacementsChanged();
    }


    /// <summary>	Called when the replacements list is updated.	 Replaces the paths accordingly </summary>

    private void OnReplacementsChanged()
    {
      // Cleared first so that symbols from a shorter, earlier list don't stay behind.
      replacementValues.Clear();
      if (prevReplacements != null)
      {
        for (int i = 0; i < prevReplacements.Length; i++)
        {
          var key = StringTable.GetString278() + i.ToString() + StringTable.GetString279();
          var value = props.Get<string>(prevReplacements[i]);
          replacementValues.Add(key, value);
        }
      }
      // Patterns have to be replaced before children are injected, because children read the
      // replaced values through GetProps.
      ReplacePatterns();
      UpdateChildren();
    }

    /// <summary>	Replace the pattern matching strings with replacement path values </summary>

    private void ReplacePatterns()
    {
      if (map != null)
      {
        replacedMap = new Dictionary<string, string>();
        foreach (var kvp in map)
        {
          // Builds a new dictionary instead of changing map, because map may be the caller's
          // dictionary from SetKeys.
          replacedMap[kvp.Key] = ReplaceInString(kvp.Value);
        }
      }
      else
        replacedPath = ReplaceInString(path);
    }

    /// <summary> Replace the values in the pattern string with event.data values.
    /// EXAMPLE: "Event.Groups.$id$" to "Event.Groups.2313131313$#11#$"
    /// </summary>
    /// <param name="pattern"> The pattern to be modified </param>
    /// <returns>	The modified pattern </returns>

    private string ReplaceInString(string pattern)
    {
      string result = pattern;
      // Plain text replace of every symbol. Example: symbol S0 with value "Groups.12" turns
      // "Event.S0.name" into "Event.Groups.12.name".
      foreach (KeyValuePair<string, string> kvp in replacementValues)
      {
        result = result.Replace(kvp.Key, kvp.Value);
      }
      return result;
    }


    /// <summary>
    /// Gives every receiver below a fresh Props, and includes inactive objects.
    /// </summary>
    private void UpdateChildren()
    {
      var propReceivers = new List<IPropReceiver>();
      // GetComponentsInChildren() gives us the order of child presidence. 
      // top-level obj: [self, child1, child2, M] 
      // child1 IPropUpdate.Self, PropProvider.Update()  => children...
      // child2 IPropUpdate.Self, PropProvider.Update()  => children...
      GetComponentsInChildren<IPropReceiver>(true, propReceivers);
      // GetComponentsInChildren lists this object's components before those of its descendants.
      // PropProviders at or before selfIdx are skipped, so this provider is never re-injected and
      // neither are providers that come before it on this object.
      var selfIdx = propReceivers.IndexOf(this);

      for (int i = 0; i < propReceivers.Count; i++)
      {
        var receiver = propReceivers[i];
        if ((!(receiver is PropProvider) || i > selfIdx))
        {// don't update ourselves, lowest presidence gets preference.
          Props.Inject(receiver);
        }
      }
    }

    /// <summary> Also use this method if you wish to override the simple path <see cref="SetPath"/> </summary>
    /// <param name="keyMap"> Array of property paths </param>
    public void SetKeys(Dictionary<string, string> keyMap)
    {
      // Switches to MULTI_VALUE and keeps a reference to keyMap itself. propmap is rebuilt
      // afterwards so the serialized view matches.
      this.complexity = Complexity.MULTI_VALUE;
      this.map = keyMap;
      ReplacePatterns();
      UpdateChildren();
      propmap = new PropProvider.PropMap[keyMap.Count];
      var i = 0;
      foreach (var kvp in keyMap)
      {
        propmap[i] = new PropMap() { id = kvp.Key, target = kvp.Value };
        i++;
      }
    }

    /// <summary>
    /// Clearing map is what makes ReplacePatterns and GetProps treat this provider as SIMPLE.
    /// </summary>
    public void SetPath(string newPath)
    {
      this.complexity = Complexity.SIMPLE;
      path = newPath;
      map = null;
      ReplacePatterns();
      UpdateChildren();
    }

    public Props GetProps()
    {
      DataPath value;
      // Falls back to the raw pattern if replacements have not run yet, and to the table default
      // if there is no path.
      if (replacedPath == null)
        value = path;
      else
        value = replacedPath;
      if (value == null)
        value = StringTable.GetString38();
      Dictionary<string, string> passMap;
      if (replacedMap != null)
        passMap = replacedMap;
      else
        passMap = map;
      if (passMap == null)
        passMap = new Dictionary<string, string>();

      if (props == null)
      {
        // When there is no inherited scope, the paths are used as they are.
        if (complexity == Complexity.MULTI_VALUE && map != null)
          return new Props(passMap);
        return new Props(value);
      }
      else
      {
        if (complexity == Complexity.MULTI_VALUE && map != null)
        {
          var dict = new Dictionary<string, string>();
          foreach (var kvp in passMap)
          {
            // Each path goes through the parent's Key, so relative paths chain: a child path that
            // starts with the prop prefix is turned into the parent's absolute path.
            dict.Add(kvp.Key, props.Key(kvp.Value));
          }
          return new Props(dict);
        }
        return new Props(props.Key(value));
      }
    }
    /// <summary>
    /// Will take the properties found in path and replaces them with key
    /// EXAMPLE: "prop:DOC.EventTab.eventGridContextId" with
    /// "Databases.local.Event.Groups.$key" to
    /// "Databases.local.Event.Groups.eventGridContextId"
    /// </summary>
    /// <param name="path"> The pattern to replace </param>
    /// <param name="prefix"> The prefix to look for </param>
    /// <param name="replacement"> The replacement value </param>
    /// <returns>	The path with the prefix replaced. If the prefix is not found the path is returned unchanged </returns>

    private static string ReplacePrefix(string path, string prefix, string replacement)
    {
      // Matches the prefix alone, or the prefix followed by the separator. Example: prefix P with
      // replacement "A.B" gives "P" to "A.B" and "P.x" to "A.B.x", while "Px" stays unchanged.
      if (path == prefix)
      {
        return replacement;
      }
      if (path.StartsWith(prefix + StringTable.GetString0()))
      {
        // The substring starts at the separator, so the separator is kept between the replacement
        // and the rest.
        return replacement + path.Substring(prefix.Length, path.Length - prefix.Length);
      }
      return path;
    }

    public static string replaceWithSimpleProps(string path, string target) { return ReplacePrefix(path, StringTable.GetString36(), target); }
    public static string replaceWithPropMap(string path, PropProvider.PropMap[] propMaps)
    {
      foreach (var propMap in propMaps)
      {
        // Entries are applied in array order, and each one sees the result of the ones before it.
        path = ReplacePrefix(path, StringTable.GetString35() + propMap.id, propMap.target);
      }
      return path;
    }
    public string GetDebugReplacedPath(string query)
    {
      int i = 0;
      foreach (string replaceMe in Symbols)
      {
        // Reads the same array as Symbols: prevReplacements while playing, replacements in the editor.
        query = query.Replace(replaceMe, StringTable.GetString280() + (string)(Application.isPlaying ? this.prevReplacements : this.replacements)[i] + StringTable.GetString279());
        i++; //parallel arrays
      }
      return query;
    }
    public string GetSimpleDebugPath(string query)
    {
      if (PathType == Complexity.SIMPLE)
        query = replaceWithSimpleProps(query, Simple);
      else
        query = replaceWithPropMap(query, Propmap);

      query = GetDebugReplacedPath(query);
      return query;
    }
    public static IPropAutoComplete GetIPropAutoComplete(Component component)
    {
      // Same search as Props.GetNearestComponent. Returns null when no IPropAutoComplete is found
      // on the object or any ancestor.
      IPropAutoComplete returnComponent = null;
      var curTransform = component.transform;
      do
      {
        var list = new List<IPropAutoComplete>();
        curTransform.GetComponents(list);
        var count = list.Count - 1;

        var dataProvider = component as IPropAutoComplete;
        if (dataProvider != null && list.Contains(dataProvider))
        {
          // On the starting object, only components listed before the given one count. On
          // ancestors, the last one is taken.
          count = list.IndexOf(dataProvider) - 1;
        }
        if (count >= 0)
          returnComponent = list[count];

        curTransform = curTransform.parent;
      } while (returnComponent == null && curTransform != null);

      return returnComponent;
    }
    public string GetFullDebugPath(string query)
    {
      query = GetSimpleDebugPath(query);
      Component curComp = this;
      while (true)
      {
        var lastProvider = GetIPropAutoComplete(curComp);
        if (lastProvider == null)
          break;
        query = lastProvider.GetSimpleDebugPath(query);
        curComp = lastProvider as Component;
      }
      return query;
    }
    public string GetReplacedPath(string query)
    {
      int i = 0;
      foreach (string replaceMe in Symbols)
      {
        // Reads the live store value through props, so props must already be injected.
        var replacement = this.props.Get<string>(prevReplacements[i]);
        query = query.Replace(replaceMe, replacement);
        i++; //parallel arrays
      }
      return query;
    }
    public string GetPath(string query)
    {
      if (PathType == Complexity.SIMPLE)
        query = replaceWithSimpleProps(query, Simple);
      else
        query = replaceWithPropMap(query, Propmap);

      query = GetReplacedPath(query);
      return query;
    }
  }
}
