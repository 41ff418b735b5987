using App.Text;
using LORVIBEX.UI.AutoComplete;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LORVIBEX.UI
{
  /// <summary> PropMapper is a script that can be used to map properties to instantiated gameobjects. </summary>
  /// <example>
  /// Reference implementation use PropMapper.Map to instantiate gameobjects
  /// If you intend to update the list use Remap(), this will avoid excessive instantiation/destruction.
  /// PropMapper.Map will cause settings changes to occur and could be very computationally expensive, especially if data updates often.
  /// Props: { EventTab : { GroupList : { group1 : true, group2 : true } } }
  ///	SubTab.cs
  ///		Props.AddListener("EventTab.GroupList", GroupsChanged);
  ///		void GroupsChanged(HashMap<string, bool> groups){
  ///			PropMapper propMapper = this.GetComponent<PropMapper>();
  ///			var id = groups.Keys; //converts the hashset/hashmap into a collection of ids
  ///			GameObject instance = propMapper.Map(id, someOtherGameObject);
  ///			/*
  ///			 The above logic will instantiate a someOtherGameObject for every entry in id. Given our example it will instantiate 2 objects.
  ///			 group1(instance) and group2(instance)		
  ///			*/
  ///		}
  /// </example>
  public class PropMapper : MonoBehaviour, IPropAutoComplete
  {
    ////DATA PATHS//////////////////////////////////////////////////////////////////////
    /// <summary> PathType lets us define two different methods of replacing datapaths.
    /// The simple method will replace any data paths given in the simple string, with propmap[].target
    /// The complex method will replace any data paths in a propmap that matches a string, with propmap[].target
    /// The speed difference between the two are pretty extreme, since the simple method gets the value ONCE and applies it to all prop references..
    /// The complex method requires a lookup with the path for every entry. This is definitely slower when there are mulitple props using the same parent."
    /// </summary>
    public PropProvider.Complexity complexity = PropProvider.Complexity.SIMPLE;

    /// <summary>
    /// Path template for SIMPLE mode. SetId replaces each placeholder symbol in it with the mapped
    /// id.
    /// </summary>
    public string simple;
    /// <summary>
    /// Used in MULTI_VALUE mode. Each target has the placeholder replaced by the id, and the result
    /// is stored under the entry's id.
    /// </summary>
    public PropProvider.PropMap[] propmap;
    public PropProvider.Complexity PathType { get { return complexity; } }
    public string Simple { get { return simple; } }
    /// <summary>
    /// Returns an empty array instead of null, so path lookups can loop over it without a null
    /// check.
    /// </summary>
    public PropProvider.PropMap[] Propmap
    {
      get
      {
        if (propmap == null)
          return new PropProvider.PropMap[0];
        return propmap;
      }
    }
    public static string DEFAULT_SYMBOL { get { return StringTable.GetString274(); } }
    /// <summary>
    /// The only symbol is the placeholder token that SetId replaces with each id. Editor
    /// autocomplete offers it for paths below this mapper.
    /// </summary>
    public ICollection<string> Symbols
    {
      get
      {
        return new string[] { StringTable.GetString274() };
      }
    }

    /// <summary>	Map maps many identical reference GameObjects to each one you named in the data structure. </summary>
    /// <param name="ids">	  	The identifiers from the data structure.			   	</param>
    /// <param name="prefab">	  	The identical data representation			   	</param>
    /// <param name="parent">	  	(optional) gameobject to parent the newly mapped gameObjects to.	   	</param>
    /// <returns>
    /// A list of all GameObjects instantiated.
    /// </returns>
    /// <remarks>
    /// If you wish to update the data structure and dom representation at run time
    /// use remap to achieve this.
    /// </remarks>
  public List<GameObject> Map(IEnumerable<string> ids, GameObject prefab, Transform parent = null)
    {
      // Returns one instance per id, in the order the ids are enumerated. Empty ids give an empty
      // list, and duplicate ids give duplicate instances with the same name.
      var instances = new List<GameObject>();
      if (parent == null)
        parent = this.transform;

      foreach (string id in ids)
      {
        var instance = GameObject.Instantiate(prefab, parent);
        string key = instance.name;
        // When the instantiated name ends with the table suffix, the suffix is cut off so the id
        // decoration is added to the bare prefab name.
        if (key.EndsWith(StringTable.GetString275()))
          key = key.Substring(0, key.Length - StringTable.GetString275().Length);
        key += (StringTable.GetString276() + id + StringTable.GetString277());
        instance.name = key;
        // The provider path is set before SetActive, so components that wake up on activation
        // already find their scoped Props.
        this.SetId(id, instance);
        instance.SetActive(true);
        instances.Add(instance);
      }
      return instances;
    }

    /// <summary>	Remaps the object provided to the ids provided.	 </summary>
    /// <param name="objects">	  	The objects to bind to ids.		   	</param>
    /// <param name="ids">	  		Identifiers to bind to objects. 		</param>
    /// <param name="nameStart">  	The Prefix used on gameobjects created by Map.   	</param>
    /// <remarks>
    /// Useful if you intend to update the data structure and dom representation at run time
    /// use remap to achieve this. Remap is less destructive when doing so.
    /// </remarks>
    public void Remap(IEnumerable<GameObject> objects, IEnumerable<string> ids, string nameStart)
    {
      using (IEnumerator<GameObject> objectsEnum = objects.GetEnumerator())
      {
        using (IEnumerator<string> idEnum = ids.GetEnumerator())
        {
          // Stops at the end of the shorter sequence. Extra objects keep their old name and
          // binding, and extra ids get no object.
          while (objectsEnum.MoveNext() && idEnum.MoveNext())
          {
            var current = objectsEnum.Current;
            var id = idEnum.Current;
            // Builds the name from nameStart, not from the object's current name, so repeated
            // remaps don't stack decorations.
            var key = nameStart + StringTable.GetString276() + id + StringTable.GetString277();
            current.name = key;
            this.SetId(id, current);
            current.SetActive(true);
          }
        }
      }
    }

    /// <summary> Maps the PropProvider.Complexity. </summary>
    /// <param name="id"> Name of the property path to set. </param>
    /// <param name="obj"> The object to apply the PropProvider to. </param>
    private void SetId(string id, GameObject obj)
    {
      // Turns the placeholder into the concrete id. Only SIMPLE and MULTI_VALUE exist, so every
      // call sets a provider.
      switch (complexity)
      {
        case (PropProvider.Complexity.SIMPLE):
          {
            string mappedSimple = simple.Replace(StringTable.GetString274(), id);
            Props.SetPropProvider(obj, mappedSimple);
            break;
          }
        case (PropProvider.Complexity.MULTI_VALUE):
          {
            Dictionary<string, string> mappedPath = new Dictionary<string, string>();
            foreach (var propMap in propmap)
            {
              string mapString = propMap.target.Replace(StringTable.GetString274(), id);
              // Dictionary.Add throws if two propmap entries share an id.
              mappedPath.Add(propMap.id, mapString);
            }
            Props.SetPropProvider(obj, mappedPath);
            break;
          }
      }
    }
    /// <summary>
    /// Resolves a query through this mapper and then through each provider above it, until none is
    /// left.
    /// </summary>
    public string GetFullDebugPath(string query)
    {
      query = GetSimpleDebugPath(query);
      // What we are doing here is checking to find 
      // 1) the top level gameobject
      // 2) then we gather all iDataProviders on that gameobject, and check to see if we are last one on the list.
      // 3) If so we will perform the simple debugPath for the parent propProvider
      // 4) then we move on to the parent, rinse and repeat.
      Component c = this;
      while (true)
      {
        // Returns the IPropAutoComplete listed before c on its own object, or else the last one on
        // the nearest ancestor that has one.
        var provider = PropProvider.GetIPropAutoComplete(c);
        if (provider == null)
          break;
        query = provider.GetSimpleDebugPath(query);
        c = provider as Component;
      }
      return query;
    }
    public string GetReplacedPath(string query) { return query; }
    public string GetSimpleDebugPath(string query) { return GetPath(query); }
    /// <summary>
    /// Shows the template in SIMPLE mode. In the other mode it shows one "id, separator, target"
    /// line per entry.
    /// </summary>
    public override string ToString()
    {
      if (complexity == PropProvider.Complexity.SIMPLE)
        return simple;
      else
      {
        var strBuilder = new System.Text.StringBuilder();
        foreach (var entry in propmap)
        {
          strBuilder.AppendLine(entry.id + StringTable.GetString39() + entry.target);
        }
        return strBuilder.ToString();
      }
    }
    /// <summary>
    /// Only rewrites the query's prefix. No replacement symbols are applied here.
    /// </summary>
    public string GetPath(string query)
    {
      if (PathType == PropProvider.Complexity.SIMPLE)
        query = PropProvider.replaceWithSimpleProps(query, Simple);
      else
        query = PropProvider.replaceWithPropMap(query, Propmap);

      return query;
    }
  }
}
