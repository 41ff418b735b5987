// Stand-in for the Unity editor: the attributes the editor tools put on their code. They are plain attributes;
// a host finds them by reflection and does what Unity does with them (runs [InitializeOnLoad] static
// constructors, invokes [MenuItem] methods by path, [DidReloadScripts] after a reload, and so on).
using System;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MenuItemAttribute : Attribute
    {
        public string menuItem;
        public bool validate;
        public int priority;
        public MenuItemAttribute(string itemName) : this(itemName, false) { }
        public MenuItemAttribute(string itemName, bool isValidateFunction) : this(itemName, isValidateFunction, 1000) { }
        public MenuItemAttribute(string itemName, bool isValidateFunction, int priority)
        {
            menuItem = itemName;
            validate = isValidateFunction;
            this.priority = priority;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomEditor : Attribute
    {
        public Type inspectedType;
        public bool editorForChildClasses;
        public CustomEditor(Type inspectedType) : this(inspectedType, false) { }
        public CustomEditor(Type inspectedType, bool editorForChildClasses)
        {
            this.inspectedType = inspectedType;
            this.editorForChildClasses = editorForChildClasses;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CanEditMultipleObjects : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CustomPropertyDrawer : Attribute
    {
        public Type type;
        public bool useForChildren;
        public CustomPropertyDrawer(Type type) : this(type, false) { }
        public CustomPropertyDrawer(Type type, bool useForChildren)
        {
            this.type = type;
            this.useForChildren = useForChildren;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SettingsProviderAttribute : Attribute { }
}

namespace UnityEditor.Callbacks
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DidReloadScripts : Attribute
    {
        public int callbackOrder;
        public DidReloadScripts() { }
        public DidReloadScripts(int callbackOrder) { this.callbackOrder = callbackOrder; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PostProcessBuildAttribute : Attribute
    {
        public int callbackOrder;
        public PostProcessBuildAttribute() { }
        public PostProcessBuildAttribute(int callbackOrder) { this.callbackOrder = callbackOrder; }
    }
}

namespace UnityEngine.TestTools
{
    /// <summary>Marks a coroutine test (IEnumerator); Unity's test runner steps it one frame per yield (a host does
    /// that here: NUnit itself does not run it).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class UnityTestAttribute : Attribute { }
}

namespace UnityEngine.TestRunner
{
    /// <summary>Receives the test run's events when registered with [assembly: TestRunCallback(typeof(...))].</summary>
    public interface ITestRunCallback
    {
        void RunStarted(NUnit.Framework.Interfaces.ITest testsToRun);
        void RunFinished(NUnit.Framework.Interfaces.ITestResult testResults);
        void TestStarted(NUnit.Framework.Interfaces.ITest test);
        void TestFinished(NUnit.Framework.Interfaces.ITestResult result);
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class TestRunCallbackAttribute : Attribute
    {
        public Type callbackType;
        public TestRunCallbackAttribute(Type type) { callbackType = type; }
    }
}
