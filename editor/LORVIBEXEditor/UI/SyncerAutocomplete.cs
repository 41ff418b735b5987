/*
 * Registers a hint loader with AutoComplete that fills a DataStore with sample entries for synced
 * server objects. The loader scans each loaded assembly for ServerObject subclasses marked
 * Syncable and places each one at its data path under the fixed id "<prefix>.1". Objects that
 * implement ISetVariablesInDataStore first write their own values, then reflected members are
 * added through DataStoreAutocomplete.Add. Afterwards the Syncer's constant variable names are set
 * to true. The Alias helpers link these object paths to other names.
 */
using LORVIBEX;
using LORVIBEX.Data;
using LORVIBEX.ServerObjects;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEditor;
using SOID = LORVIBEX.ServerObjects.SOID;

namespace LORVIBEXEditor.UI
{
using UnityEngine;
using Debug = UnityEngine.Debug;
using Syncer = LORVIBEX.Syncer;

[InitializeOnLoad]
public class SyncerAutocomplete
{
    static SyncerAutocomplete()
    {
        AutoComplete.AddHintLoader(LoadSyncedObjects);
    }


    private static void LoadSyncedObjects(DataStore dataStore)
    {

        var asms = AppDomain.CurrentDomain.GetAssemblies();

        try
        {
            foreach (var asm in asms)
            {
                // An assembly that fails to load some types still has the ones that loaded scanned.
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types;
                }
                foreach (var t in types)
                {
                    // Null entries left by a partial type load fail IsAssignableFrom and are
                    // skipped.
                    if (typeof(ServerObject).IsAssignableFrom(t) && t != typeof(ServerObject))
                    {
                        var att = Attribute.GetCustomAttribute(t, typeof(SyncableAttribute));
                        if (att != null)
                        {
                            LoadSyncedObject(t, dataStore);
                        }
                    }
                }
            }
        }
        catch (ReflectionTypeLoadException)
        {
            // Possibly inaccessible assemblies, we don't care about these.
        }
        catch(Exception e)
        {
            // Any other exception ends the scan of the remaining assemblies, but the static
            // variables below are still loaded.
            Debug.LogException(e);
        }

        LoadSyncerStaticVars(dataStore);
    }

    public static string GetObjectPath(Type type)
    {
        DataStorePathAttribute dsp = Syncer.GetDefaultPathAttribute(type);

        var id = GetObjectId(type);

        return dsp.GetPath(id);
    }

    /// <summary>
    /// A type named Door with no RegisterAttribute gives "Door.1"; when the attribute is present,
    /// its Prefix replaces the name.
    /// </summary>
    public static string GetObjectId(Type type)
    {
        var regAtt = type.GetCustomAttribute<RegisterAttribute>();
        var id = type.Name;
        if (regAtt != null)
        {
            id = regAtt.Prefix.ToString();
        }

        return id + ".1";
    }

    private static void LoadSyncedObject(Type type, DataStore dataStore)
    {
        var dataPath = (DataStorePathAttribute)Attribute.GetCustomAttribute(type, typeof(DataStorePathAttribute));
        if (dataPath is null)
        {
            // A type without its own DataStorePathAttribute gets a template under "Sync." built
            // from the type name.
            dataPath = new DataStorePathAttribute("Sync." + type.Name + "{}");
        }

        // Force ID 1.
        var id = GetObjectId(type);

        // Construct path
        var path = dataPath.GetPath(id);


        var interfaces = new List<Type>(type.GetInterfaces());

        if (interfaces.Contains(typeof(ISetVariablesInDataStore)))
        {
            // This object sets its own variables in the datastore.
            try
            {
                // The instance gets id 1 and is initialised with a simulated time service before
                // it writes its variables. A failure here is logged, and the reflection pass below
                // still runs.
                var serverObj = Activator.CreateInstance(type) as ServerObject;
                ServerObject.SetID(serverObj, SOID.Parse(id));
                serverObj.Init(new InitContext() { timeService = new LORVIBEX.Simulation.SimTimeService() });
                (serverObj as ISetVariablesInDataStore).SetVariables(dataStore, path);
            }
            catch (Exception e)
            {
                Platform.Instance.logger.Exception(e);
            }
        }

        // auto set variables

        DataStoreAutocomplete.Add(type, path, dataStore);
    }

    public static void LoadSyncerStaticVars(DataStore dataStore)
    {
        var variablesType = typeof(Syncer.DataStoreVariables);
        foreach (var field in variablesType.GetFields(BindingFlags.Static | BindingFlags.Public))
        {
            // Each public static field whose raw constant value is a string names a datastore key,
            // which is set to true so that it appears among the options.
            if (field.GetRawConstantValue() is string varName)
            {
                dataStore.Set(varName, true);
            }
        }
    }

    /// <summary>
    /// Links the object's path, built by GetObjectPath from the Syncer's default path attribute, to
    /// the alias; the second overload links a single field below that path instead.
    /// </summary>
    public static void Alias(Type type, string alias, DataStore dataStore)
    {
        var path = GetObjectPath(type);
        dataStore.Link(path, alias);
    }

    public static void Alias(Type type, string field, string alias, DataStore dataStore)
    {
        var path = GetObjectPath(type);
        dataStore.Link(path + "." + field, alias);
    }
}
}
