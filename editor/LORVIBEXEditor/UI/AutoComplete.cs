/*
 * Builds dotted-path autocomplete suggestions from a DataStore of hints and from prop maps on
 * components. Loaders register through AddHintLoader. ReloadHints requests a reload, which runs on
 * the next editor update, or immediately in batch mode, by rebuilding the master store and running
 * every loader against it. Lookups use DataStore.Instance after play mode is entered and the
 * master store otherwise. GetOptions looks for an IPropAutoComplete provider near the target and
 * sends "props" queries to PropMap_GetOptions. That method rewrites the query through map targets
 * and symbols and calls back into GetOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORVIBEX;
using LORVIBEX.Data;
using LORVIBEX.UI;
using UnityEditor;
using UnityEngine;

namespace LORVIBEXEditor.UI
{
    [InitializeOnLoad]
    public class AutoComplete : AssetPostprocessor
    {
        public delegate void LoadAutoCompleteHints(DataStore dataStore);

        /// <summary>
        /// A suggestion: the full text to insert, its node info, and whether it matches what was
        /// typed.
        /// </summary>
        public class Entry : IComparable
        {
            public NodeInfo queryInfo;
            public bool likely;

            public string Path
            {
                get { return m_Path; }
                private set { m_Path = value; }
            }

            public Entry(string path)
            {
                Path = path;
            }

            /// <summary>
            /// Sorting is ascending, so likely entries come after unlikely ones; a null or
            /// non-Entry argument sorts before this entry. Ties compare Path strings.
            /// </summary>
            public int CompareTo(object obj)
            {
                var entry = obj as Entry;
                if (entry == null)
                    return 1;
                if (likely && !entry.likely)
                    return 1; // make entry go before
                if (entry.likely && !likely)
                    return -1; // make entry go after
                return Path.CompareTo(entry.Path);
            }

            private string m_Path;
        }

        /// <summary>
        /// Rebuilt on every hint load; the loaders fill it.
        /// </summary>
        private static DataStore m_MasterDataStore;
        /// <summary>
        /// The store that queries read from: the master store in edit mode, DataStore.Instance in
        /// play mode.
        /// </summary>
        private static DataStore m_LocalDataStore;
        private static bool m_ReloadHints;
        private static LoadAutoCompleteHints m_OnLoadAutoCompleteHints;

        internal static event Action OnLoadPropMapProvider;


        static AutoComplete()
        {
            // Created up front so AddHintLoader and GetOptions have a store before the first load.
            m_MasterDataStore = new DataStore("lorvibex:");
            m_LocalDataStore = m_MasterDataStore;
            EditorApplication.playModeStateChanged += (state) =>
            {
                if (state == PlayModeStateChange.EnteredEditMode)
                {
                    // Outside batch mode this only sets the flag; the update callback then
                    // rebuilds the store and points the local store at the new master.
                    ReloadHints();
                    m_LocalDataStore = m_MasterDataStore;
                }
                else if (state == PlayModeStateChange.EnteredPlayMode)
                {
                    m_LocalDataStore = DataStore.Instance;
                }
            };
            EditorApplication.update += () =>
            {
                // Polled each editor tick; DoLoadHints clears the flag. The reset to master also
                // happens when a reload finishes while playing, and then queries stop using
                // DataStore.Instance until the next EnteredPlayMode.
                if (m_ReloadHints)
                {
                    DoLoadHints();
                    m_LocalDataStore = m_MasterDataStore;
                }
            };
        }

        public static void AddHintLoader(LoadAutoCompleteHints loadAutoCompleteHints)
        {
            // A new loader runs at once against the current local store, then against each freshly
            // built master store.
            m_OnLoadAutoCompleteHints += loadAutoCompleteHints;
            loadAutoCompleteHints(m_LocalDataStore);
        }

        public static void ReloadHints()
        {
            m_ReloadHints = true;
            // In batch mode the load runs at once instead of waiting for the update callback.
            if (Application.isBatchMode) DoLoadHints();
        }

        private static void DoLoadHints()
        {
            m_ReloadHints = false;
            m_MasterDataStore = new DataStore("lorvibex:");
            // Prop map providers are notified before the loaders fill the new store.
            OnLoadPropMapProvider?.Invoke();
            // Requires at least one loader from AddHintLoader, since the delegate is invoked
            // without a null check.
            m_OnLoadAutoCompleteHints(m_MasterDataStore);
        }

        public static List<Entry> GetOptions(string query, ICollection<string> symbols, UnityEngine.Object targetObject, out Component propProvider)
        {
            // A null symbol collection is treated as empty.
            if (symbols == null) symbols = new List<string>();
            propProvider = null;
            IPropAutoComplete autocompleteProvider = null;
            var start = targetObject as Component;
            if (start != null)
            {
                var comp = start;
                // If the nearest provider is a PropMapper on the target's own GameObject, the
                // search starts again from that mapper; any other result, including null, ends the
                // loop.
                do
                {
                    autocompleteProvider = Props.GetNearestComponent<IPropAutoComplete>(comp);
                    var mapper = autocompleteProvider as PropMapper;
                    if (mapper != null && start.gameObject == mapper.gameObject)
                    {
                        comp = mapper;
                        continue;
                    }
                    break;
                } while (true);
            }

            // A trailing dot leaves an empty last node, for example "player." gives "player" and
            // "".
            var queryNodes = query.Split('.');
            var combined_options = new List<Entry>();
            if (autocompleteProvider != null)
            {
                propProvider = autocompleteProvider as Component;
                // With a "props" root, deeper queries return only prop map options. A bare "props"
                // adds a likely "props" entry to those options.
                if (queryNodes[0] == "props")
                {
                    if (queryNodes.Length > 1)
                        return PropMap_GetOptions(autocompleteProvider, query, symbols);
                    else
                    {
                        combined_options.AddRange(PropMap_GetOptions(autocompleteProvider, query, symbols));
                        var entry = new Entry("props") {queryInfo = new NodeInfo(true, false, true, "props", "props"), likely = true};
                        combined_options.Add(entry);
                    }
                }
                else if (queryNodes.Length == 1)
                {
                    // Any other single-node query offers "props" as likely when it is a prefix:
                    // "pr" is likely and "x" is not. An empty query is always likely.
                    var entry = new Entry("props")
                    {
                        queryInfo = new NodeInfo(true, false, true, "props", "props"),
                        likely = "props".StartsWith(queryNodes[0])
                    };
                    combined_options.Add(entry);
                }
            }

            // add map to queryNodes (must be done before query is used and recreated)
            if (symbols != null && symbols.Count > 0)
            {
                // A node equal to a symbol is replaced by the first child listed under the
                // preceding path. For query "items.i.name" with symbol "i", "items." is listed and
                // "i" becomes that first child's name. A symbol in the first node lists ".".
                for (int i = 0; i < queryNodes.Length; i += 1)
                {
                    if (symbols.Contains(queryNodes[i]))
                    {
                        var symbolParentPath = string.Join(".", queryNodes, 0, i) + ".";
                        var result = m_LocalDataStore.List(symbolParentPath);
                        if (result.Length > 0)
                        {
                            queryNodes[i] = result[0].Name;
                        }
                    }
                }
            }

            query = string.Join(".", queryNodes);
            var options = new List<Entry>(combined_options);
            // An entry is likely when the last node is empty or is a prefix of its name; for
            // "player.he", "health" is likely.
            foreach (var queryInfo in m_LocalDataStore.List(query))
            {
                var option = new Entry(queryInfo.Name)
                {
                    queryInfo = queryInfo,
                    likely = queryNodes[queryNodes.Length - 1].Length==0|| queryInfo.Name.StartsWith(queryNodes[queryNodes.Length - 1])
                };
                options.Add(option);
                var sub_items = m_LocalDataStore.List(query + ".");
                // An exact match on the last node that has children also adds each child as
                // "name.child", marked likely; for "player.stats" this adds "stats.hp".
                if (queryInfo.Name == queryNodes[queryNodes.Length - 1] && sub_items.Length > 0)
                {
                    foreach (var sub_item in sub_items)
                    {
                        var sub_option = new Entry(queryInfo.Name + "." + sub_item.Name)
                        {
                            queryInfo = sub_item,
                            likely = true
                        };
                        options.Add(sub_option);
                    }
                }
            }

            options.Sort();
            return options;
        }

        /// <summary>
        /// Collects options for a "props" query by mapping it onto the provider's target paths and
        /// expanding symbols into concrete paths.
        /// </summary>
        private static List<Entry> PropMap_GetOptions(IPropAutoComplete autoComplete, string rawQuery, ICollection<string> symbols)
        {
            var finalSymbols = new HashSet<string>();
            finalSymbols.UnionWith(symbols);
            var propmap = autoComplete.Propmap;
            var simple = autoComplete.Simple;
            var propProvider = autoComplete as Component;
            var pathType = autoComplete.PathType;

            var combined_options = new List<Entry>();

            var queryNodes = rawQuery.Split('.');

            PropProvider.PropMap propMapToUse = null;
            var queryIsInsidePropMap = false;
            // The first map wins whose "props.<id>" equals the query or prefixes it before a dot.
            // With maps "hp" and "pos", "props.pos.x" selects "pos" and marks the query as inside
            // the map.
            if (pathType == PropProvider.Complexity.MULTI_VALUE)
            {
                foreach (var map in propmap)
                {
                    var targetPath = "props." + map.id;
                    if (rawQuery == targetPath)
                    {
                        propMapToUse = map;
                        break;
                    }

                    if (rawQuery.StartsWith(targetPath + "."))
                    {
                        propMapToUse = map;
                        queryIsInsidePropMap = true;
                        break;
                    }
                }
            }
            else if (rawQuery.StartsWith("props"))
            {
                // For other complexities, any query starting with "props" uses one map with an
                // empty id that targets Simple.
                propMapToUse = new PropProvider.PropMap() {id = "", target = simple};
            }

            if (propMapToUse != null)
            {
                finalSymbols.UnionWith(autoComplete.Symbols);

                var idQuery = "props";
                if (!string.IsNullOrEmpty(propMapToUse.id))
                {
                    idQuery = "props." + propMapToUse.id;
                }

                var mapQuery = propMapToUse.target;
                // The id prefix is swapped for the map target. Id "pos", target "player.position"
                // and query "props.pos.x" give "player.position.x"; with the empty id, "props.a"
                // becomes Simple plus ".a".
                var queryUsedForExpr = mapQuery + rawQuery.Substring(idQuery.Length);
                var dangleSymbol = false;
                foreach (var symbol in finalSymbols)
                {
                    // A query ending in a symbol gets a trailing dot so the symbol's children are
                    // listed; dangleSymbol marks the results for prefixing later.
                    if (queryUsedForExpr.Contains(symbol) && queryUsedForExpr.EndsWith(symbol))
                    {
                        queryUsedForExpr += ".";
                        dangleSymbol = true;
                    }
                }

                var queryUsedForExpressions = new HashSet<string> {queryUsedForExpr};

                var expandAgain = true;
                // Replaces each query that contains a symbol with one query per symbol-free option
                // at the text before that symbol. "list.i.name" with options "0" and "1" under
                // "list." becomes "list.0.name" and "list.1.name". The loop stops only on a round
                // that produces no additional queries.
                while (expandAgain)
                {
                    var queriesWithSymbols = new List<string>();
                    var additionalQueries = new List<string>();
                    foreach (var queryUsedForExpression in queryUsedForExpressions)
                    {
                        foreach (var symbol in finalSymbols)
                        {
                            if (queryUsedForExpression.Contains(symbol))
                            {
                                queriesWithSymbols.Add(queryUsedForExpression);
                                var queryCommon = queryUsedForExpression.Substring(0, queryUsedForExpression.IndexOf(symbol));
                                var queryPostExpression = "";
                                var finalQueryPostExpression = queryUsedForExpression.IndexOf(symbol) + symbol.Length;
                                if (finalQueryPostExpression < queryUsedForExpression.Length)
                                {
                                    queryPostExpression = queryUsedForExpression.Substring(finalQueryPostExpression, queryUsedForExpression.Length - finalQueryPostExpression);
                                }

                                foreach (var opt in GetOptions(queryCommon, finalSymbols, propProvider, out Component provider))
                                {
                                    var anySymbol = false;
                                    foreach (var s in finalSymbols)
                                    {
                                        if (opt.Path.Contains(s))
                                        {
                                            anySymbol = true;
                                            break;
                                        }
                                    }
                                    if (!anySymbol)
                                    {
                                        var queryToUse = queryCommon + opt.Path + queryPostExpression;
                                        additionalQueries.Add(queryToUse);
                                    }
                                }
                            }
                        }
                    }

                    // Removal waits until after the loop because changing a HashSet during foreach
                    // throws.
                    foreach (var query in queriesWithSymbols)
                    {
                        queryUsedForExpressions.Remove(query);
                    }

                    if (additionalQueries.Count > 0)
                    {
                        foreach (var query in additionalQueries)
                        {
                            if (!queryUsedForExpressions.Contains(query))
                            {
                                queryUsedForExpressions.Add(query);
                                expandAgain = true;
                            }
                        }
                    }
                    else
                    {
                        expandAgain = false;
                    }
                }

                // Options from all expanded queries are merged by Path, and the first entry seen
                // is kept.
                var arranged_entries = new Dictionary<string, Entry>();
                foreach (var queryParam in queryUsedForExpressions)
                {
                    foreach (var param in GetOptions(queryParam, finalSymbols, propProvider, out Component provider))
                    {
                        if (!arranged_entries.ContainsKey(param.Path))
                        {
                            arranged_entries.Add(param.Path, param);
                        }
                    }
                }

                var entries = new List<Entry>();
                foreach (var arranged_entry in arranged_entries)
                {
                    entries.Add(arranged_entry.Value);
                }

                if (dangleSymbol)
                {
                    // Each entry is prefixed with the last raw node: for last node "i" and entry
                    // "0" the result is "i.0".
                    for (var i = 0; i < entries.Count; i++)
                    {
                        var entry = entries[i];
                        var entryStr = queryNodes[queryNodes.Length - 1] + "." + entry.Path;
                        entries[i] = new Entry(entryStr) {queryInfo = entry.queryInfo, likely = entry.likely};
                    }
                }

                combined_options.AddRange(entries);
            }

            // Unless the query is inside a map, every map is offered: as "props.<id>" for a
            // one-node query, otherwise as its bare id. An entry is likely for a one-node query or
            // when the id starts with the second node, so "props.h" makes "hp" likely.
            if (!queryIsInsidePropMap && pathType == PropProvider.Complexity.MULTI_VALUE)
            {
                foreach (var map in propmap)
                {
                    var propKey = map.id;
                    if (queryNodes.Length == 1)
                    {
                        propKey = "props." + map.id;
                    }

                    var entry = new Entry(propKey)
                    {
                        queryInfo = new NodeInfo(true, false, true, map.id, "props." + map.id),
                        likely = queryNodes.Length == 1 || map.id.StartsWith(queryNodes[1])
                    };
                    combined_options.Add(entry);
                }
            }

            combined_options.Sort();
            return combined_options;
        }

        /// <summary>
        /// Replaces the last node with the selection: "player.he" plus "health" gives
        /// "player.health", and an empty query gives just "health".
        /// </summary>
        public static string SelectOption(string query,string selected)
        {
            var prefixNodes = query.Split('.');
            prefixNodes[prefixNodes.Length - 1] = selected;
            return string.Join(".", prefixNodes);
        }
    }
}
