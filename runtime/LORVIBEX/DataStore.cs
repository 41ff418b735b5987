using System;
using System.Collections.Generic;
using System.Linq;
using App.Caching;
using LORVIBEX.Data;
using DataStoreInternal = App.Caching.TreeNode;
using DataStoreValue = App.Caching.Message;
using DataStoreNotifications = App.Caching.EventBus;

namespace LORVIBEX
{
    /// <summary>
    /// Process-wide facade over one internal store; every public key is parsed as a dotted path
    /// before it reaches the internal store.
    /// </summary>
    public sealed class DataStore : ServerObjects.IDataStore
    {        
        /// <summary>
        /// Created lazily on first access under the name "Default"; the getter takes no lock, so
        /// first access from two threads can build two stores.
        /// </summary>
        private static DataStore instance = null;
        public static DataStore Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DataStore("Default");
                }
                return instance;
            }
        }

        #region Global datastore list

        /// <summary>
        /// Static registry by name holding weak references, so registering here never keeps a store
        /// alive once its owner drops it.
        /// </summary>
        static Dictionary<string, WeakReference<DataStore>> Datastores = new Dictionary<string, WeakReference<DataStore>>();

        #endregion

        private string _name;
        public string Name { get => _name; private set => _name = value; }

        DataStoreInternal _internalDs = new DataStoreInternal("DataStore", null);

        /// <summary>
        /// Registering a name that is already present replaces the earlier entry, so
        /// TryGetDataStore then finds only the newest store of that name.
        /// </summary>
        public DataStore(string name)
        {
            this.Name = name;

            var wr = new WeakReference<DataStore>(this);
            if (Datastores.ContainsKey(name))
            {
                Datastores[name] = wr;
            }
            else
            {
                Datastores.Add(name, wr);
            }
        }

        private static DottedPath CreateKeyPath(string key)
        {
            return new DottedPath(key);
        }

        /// <summary>
        /// Walks the registry, drops entries whose target has been collected, and returns the names
        /// of stores still alive.
        /// </summary>
        public static List<string> GetAvailableDataStores()
        {
            var liveNames = new List<string>();

            // Collects names whose weak reference no longer has a target; they are removed after
            // the loop because the dictionary cannot change while its keys are enumerated.
            var deadNames = new List<string>();
            foreach (var key in Datastores.Keys)
            {
                //Try to get the reference, if the datastore is no longer alive
                //the remove the entry
                DataStore ds;
                if (!Datastores[key].TryGetTarget(out ds))
                {
                    deadNames.Add(key);
                }
                else
                {
                    liveNames.Add(key);
                }
            }

            foreach (var key in deadNames)
            {
                Datastores.Remove(key);
            }

            return liveNames;
        }

        /// <summary>
        /// Returns false for unknown names, and also for names whose store has been collected,
        /// pruning that entry as it goes.
        /// </summary>
        public static bool TryGetDataStore(string name, out DataStore datastore)
        {
            datastore = null;
            if (!Datastores.ContainsKey(name))
                return false;
            if (!Datastores[name].TryGetTarget(out datastore))
            {
                Datastores.Remove(name);
                return false;
            }


            return true;
        }

        private DataStoreValue CreateValue(DottedPath path)
        {
            return _internalDs.CreateValue(path);
        }

        #region Datastore API

        /// <summary>
        /// Gets the last object value set with the given key.
        /// </summary>
        public T Get<T>(string key)
        {
            var path = CreateKeyPath(key);
            return CreateValue(path).As<T>();
        }

        /// <summary>
        /// Sets the object in the key position in the datastore. This triggers the subscribed
        /// listeners.
        /// </summary>
        public void Set(string key, object value)
        {
            Set(key, value, null);
        }

        /// <summary>
        /// Sets the function in the key position in the datastore. This triggers the subscribed
        /// listeners.
        /// </summary>
        public void Set<T>(string key, Func<T> value)
        {
            Set(key, value, null);
        }

        /// <summary>
        /// Listens to updates in the positions referred by the given key. The updates are given
        /// when the given action is called.
        /// </summary>
        public void AddListener(string key, Action listener, bool init = true)
        {
            var keypath = CreateKeyPath(key);
            // The listener is handed the part of the path after its first segment, which the
            // receiver keeps alongside the callback.
            var treePath = keypath.Remainder();
            var receiver = new DSListenerDummyReceiver<object>(listener,treePath);

            _internalDs.AddListener(keypath, receiver, init);
        }

        /// <summary>
        /// Listens to updates in the positions referred by the given key. The updates are given
        /// when the given action is called.
        /// </summary>
        public void AddListener<T>(string key, Action<T> listener, bool init = true)
        {
            var keypath = CreateKeyPath(key);
            var treePath = keypath.Remainder();

            var receiver = new DSListenerDummyReceiver<T>(listener, treePath);

            _internalDs.AddListener(keypath, receiver, init);
        }

        /// <summary>
        /// Listens to updates in the positions referred by the given key. The updates are given
        /// when the given action is called with the new and the previous values.
        /// </summary>
        public void AddListener<T>(string key, Action<T, T> listener, bool init = true)
        {
            var keypath = CreateKeyPath(key);
            var treePath = keypath.Remainder();

            var receiver = new DSListenerDummyReceiver<T>(listener,treePath);

            _internalDs.AddListener(keypath, receiver, init);
        }

        /// <summary>
        /// Checks if the given listener has been subscribed to the given key.
        /// </summary>
        public bool HasListener(string key, Action listener)
        {
            var keypath = CreateKeyPath(key);
            return _internalDs.HasListener(keypath, listener);
        }

        /// <summary>
        /// Checks if the given listener has been subscribed to the given key.
        /// </summary>
        public bool HasListener<T>(string key, Action<T> listener)
        {
            var keypath = CreateKeyPath(key);
            return _internalDs.HasListener(keypath, listener);
        }

        /// <summary>
        /// Checks if the given listener has been subscribed to the given key.
        /// </summary>
        public bool HasListener<T>(string key, Action<T, T> listener)
        {
            var keypath = CreateKeyPath(key);

            return _internalDs.HasListener(keypath, listener);
        }

        /// <summary>
        /// Removes the subscription association from the given key and the given listener.
        /// </summary>
        public void RemoveListener(string key, Action listener)
        {
            var keypath = CreateKeyPath(key);
            _internalDs.RemoveListener(keypath, listener);
        }

        /// <summary>
        /// Removes the subscription association from the given key and the given listener.
        /// </summary>
        public void RemoveListener<T>(string key, Action<T> listener)
        {
            var keypath = CreateKeyPath(key);
            _internalDs.RemoveListener(keypath, listener);
        }

        /// <summary>
        /// Removes the subscription association from the given key and the given listener.
        /// </summary>
        public void RemoveListener<T>(string key, Action<T, T> listener)
        {
            var keypath = CreateKeyPath(key);
            _internalDs.RemoveListener(keypath, listener);
        }

        /// <summary>
        /// Calls the subscribed listeners in of the given key.
        /// </summary>
        /// <param name="key">The key to be notified</param>
        public void Notify(string key)
        {
            var path = CreateKeyPath(key);
            _internalDs.Notify(path);
        }

        /// <summary>
        /// Deletes the values stored in the given key.
        /// Its similar to DeleteTree, but it just deletes the values in the key and not the subkeys.
        /// </summary>
        public void Delete(string key)
        {
            var path = CreateKeyPath(key);
            _internalDs.Delete(path);
        }

        /// <summary>
        /// Deletes all the values in the key and its subkeys.
        /// </summary>
        public void DeleteTree(string key)
        {
            // Notifications stay paused for the whole subtree delete, so listeners are not called
            // once per removed node in the middle of it.
            DataStoreNotifications.PauseNotifications();
            try
            {
                var path = CreateKeyPath(key);
                _internalDs.DeleteTree(path);
            }
            finally
            {
                DataStoreNotifications.ResumeNotifications();
            }
        }

        /// <summary>
        /// Deletes all the key in the datastore.
        /// </summary>
        public void Clear()
        {
            DataStoreNotifications.PauseNotifications();
            _internalDs.Clear();
            DataStoreNotifications.ResumeNotifications();
        }

        /// <summary>
        /// Links the a key (or local alias path) with a datastore path (followed by "~"). This
        /// linking is such that the alias path acts as a shortcut to the datastore path. The
        /// source key may be left empty.
        /// </summary>
        public void Link(string source, string alias)
        {
            var srcPath = CreateKeyPath(source);
            var aliasPath = CreateKeyPath(alias);

            _internalDs.Link(srcPath, aliasPath);
        }

        /// <summary>
        /// Removes links for the given alias (or local alias path). The alias may be left empty.
        /// </summary>
        public void Unlink(string alias)
        {
            var aliasPath = CreateKeyPath(alias);

            _internalDs.Unlink(aliasPath, true, true);
        }

        /// <summary>
        /// Returns the datastore name.
        /// </summary>
        public override string ToString()
        {
            return $"[{Name}]";
        }

        /// <summary>
        /// Returns a list of nodes inside the given path.
        /// </summary>
        public NodeInfo[] List(string query)
        {
            // A query with no dot lists the top-level nodes, so "foo" and "" both list the root
            // rather than the node "foo".
            if (query.LastIndexOf('.') < 0)
            {
                return _internalDs.ListNodes();
            }
            var path = CreateKeyPath(query);
            return _internalDs.ListNodes(path);
        }


        /// <summary>
        /// Gets info from path.
        /// </summary>
        public NodeInfo GetInfo(string query)
        {
            // Null or empty queries give null instead of the root node.
            if (string.IsNullOrEmpty(query)) return null;
            var path = CreateKeyPath(query);
            return _internalDs.GetInfo(path);
        }

        /// <summary>
        /// Parses the given object and writes it to the datastore starting at the given root.
        /// </summary>
        public void SetAndExpand(string root, object value, bool recursiveCollection = false, int maxDepth = -1)
        {
            // Pausing covers every write the expansion makes, so listeners see one finished tree
            // instead of partial states.
            DataStoreNotifications.PauseNotifications();
            try
            {
                DataStore.ExpandInDataStore(root, value, this, recursiveCollection: recursiveCollection,maxDepth: maxDepth);
            }
            finally
            {
                DataStoreNotifications.ResumeNotifications();
            }
        }

        /// <summary>
        /// Throws on a null value because GetType is called on it; the instance method SetAndExpand
        /// reaches this path too.
        /// </summary>
        public static void ExpandInDataStore(string root, object value, DataStore datastore, bool recursiveCollection = false, int maxDepth = -1)
        {
            ObjectPersister.Expand(root, value.GetType(), value, datastore,
                recursiveCollection: recursiveCollection, maxDepth: maxDepth);
        }

        /// <summary>
        /// Gets the ids of the elements in a collection (array, dict, etc.) stored in the datastore and that were added
        /// using the ExpandInDataStore method.
        /// </summary>
        public string[] GetElementIds(string key)
        {
            var path = CreateKeyPath(key);
            return _internalDs.GetElementIds(path);
        }

        /// <summary>
        /// Delegates are wrapped in a DelegateInvoker so the store keeps a callable value.
        /// childrenToExclude lists the member names that were already written as sub-keys.
        /// </summary>
        internal void Set(string key, object value, List<string> childrenToExclude)
        {
            var val = value;
            if(val is Delegate)
            {
                val = new DelegateInvoker(val as Delegate);
            }
            var path = CreateKeyPath(key);
            _internalDs.Set(path, val, childrenToExclude);
        }

        /// <summary>
        /// Static and shared by every store, because DataStoreNotifications is global; each pause
        /// needs a matching resume.
        /// </summary>
        public static void PauseListeners()
        {
            DataStoreNotifications.PauseNotifications();
        }

        public static void ResumeListeners()
        {
            DataStoreNotifications.ResumeNotifications();
        }


        #endregion
    }
}
