using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using NUnit.Framework.Interfaces;
using NUnit.Framework.Internal;
using UnityEditor;
using UnityEngine;
using UnityEngine.TestRunner;
using UnityEngine.TestTools;

namespace LORVIBEXHost
{
    /// <summary>
    /// The `test` start: the project's tests run as Unity's test runner runs play-mode tests in the editor.
    /// </summary>
    public static class TestStart
    {
        /// <summary>
        /// `test [NAME...]`: opens the project, loads its test assemblies (the assemblies beside Host.exe that reference
        /// NUnit), enters play mode and runs the test classes named (by class name or full name; all when none is
        /// named). Prints each test's outcome and a summary; the exit code is 0 when every test passed, 1 when one
        /// failed, 2 for an unknown name.
        /// </summary>
        [Start("test")]
        public static int Test(string[] args)
        {
            UnityHost.OpenProject();
            UnityHost.RunInitializeOnLoad();
            var classes = TestClasses(LoadTestAssemblies());
            var unknown = args.Where(a => !classes.Any(c => c.Name == a || c.FullName == a)).ToList();
            if (unknown.Count > 0 || classes.Length == 0)
            {
                Console.Error.WriteLine($"no test class {string.Join(", ", unknown)}; test classes: {string.Join(", ", classes.Select(c => c.FullName))}");
                return 2;
            }
            var selected = args.Length == 0 ? classes : classes.Where(c => args.Contains(c.Name) || args.Contains(c.FullName)).ToArray();

            // Play-mode tests: the runner enters play mode first; the editor's load-time code then hands the runtime its
            // settings (AutoSettings, run again by the reload that entering play mode causes).
            EditorApplication.EnterPlaymode();
            typeof(LORVIBEXEditor.Settings.LORVIBEXSettings).Assembly.GetType("LORVIBEXEditor.Settings.AutoSettings")
                .GetMethod("UpdateRuntimeSettings", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
            ITestResult result;
            try
            {
                result = Run(Path.GetFileName(UnityHost.ProjectPath), selected, Console.Out);
            }
            finally
            {
                EditorApplication.ExitPlaymode();
            }
            return result.FailCount == 0 ? 0 : 1;
        }

        /// <summary>
        /// The assemblies beside Host.exe that reference NUnit (the project's test assemblies), loaded.
        /// </summary>
        static Assembly[] LoadTestAssemblies()
        {
            var loaded = new List<Assembly>();
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    var assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
                    if (assembly.GetReferencedAssemblies().Any(r => r.Name == "nunit.framework"))
                    {
                        loaded.Add(assembly);
                    }
                }
                catch (Exception)
                {
                    // not an assembly this runtime loads: not a test assembly
                }
            }
            return loaded.ToArray();
        }

        /// <summary>The concrete classes with [UnityTest] or [Test] methods, in name order.</summary>
        public static Type[] TestClasses(IEnumerable<Assembly> assemblies)
        {
            return assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && t.IsPublic && !t.IsAbstract && TestMethods(t).Any())
                .OrderBy(t => t.FullName, StringComparer.Ordinal)
                .ToArray();
        }

        static IEnumerable<MethodInfo> TestMethods(Type type)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.IsDefined(typeof(UnityTestAttribute), true) || m.IsDefined(typeof(TestAttribute), true));
        }

        /// <summary>
        /// Runs the test classes as Unity's runner does, on the calling thread (which must hold Unity's main-thread
        /// context): the registered ITestRunCallbacks ([assembly: TestRunCallback]) hear RunStarted with the whole
        /// tree, TestStarted/TestFinished at each node (the root, each assembly, each class, each test) and
        /// RunFinished. Per test: a new instance of its class, the [SetUp] methods (base class first), the test (a
        /// [UnityTest] coroutine stepped one frame per yield until it ends), the [TearDown] methods (derived class
        /// first). Writes each test's outcome and a summary to output.
        /// </summary>
        public static ITestResult Run(string name, IEnumerable<Type> classes, TextWriter output)
        {
            var root = new TestSuite(name);
            foreach (var group in classes.GroupBy(c => c.Assembly))
            {
                var assembly = new TestAssembly(group.Key, group.Key.Location);
                foreach (var type in group)
                {
                    var fixture = new TestFixture(new TypeWrapper(type), new object[0]);
                    foreach (var method in TestMethods(type))
                    {
                        fixture.Add(new TestMethod(new MethodWrapper(type, method), fixture));
                    }
                    assembly.Add(fixture);
                }
                root.Add(assembly);
            }
            var callbacks = Callbacks();
            output.WriteLine($"Running {root.TestCaseCount} tests of {string.Join(", ", classes.Select(c => c.Name))}");
            foreach (var callback in callbacks)
            {
                callback.RunStarted(root);
            }
            var result = RunNode(root, callbacks, output);
            foreach (var callback in callbacks)
            {
                callback.RunFinished(result);
            }
            output.WriteLine($"Test Run {(result.FailCount == 0 ? "Passed" : "Failed")}. Total tests: {result.PassCount + result.FailCount + result.SkipCount + result.InconclusiveCount}. Passed: {result.PassCount}. Failed: {result.FailCount}.");
            return result;
        }

        static ITestRunCallback[] Callbacks()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetCustomAttributes<TestRunCallbackAttribute>())
                .Select(a => (ITestRunCallback)Activator.CreateInstance(a.callbackType))
                .ToArray();
        }

        static ITestResult RunNode(Test node, ITestRunCallback[] callbacks, TextWriter output)
        {
            foreach (var callback in callbacks)
            {
                callback.TestStarted(node);
            }
            TestResult result;
            if (node is TestMethod method)
            {
                result = RunTest(method, output);
            }
            else
            {
                result = node.MakeTestResult();
                foreach (Test child in node.Tests)
                {
                    if (child is TestMethod)
                    {
                        // each test runs on a new instance of its class, which the class node holds while it runs
                        node.Fixture = Activator.CreateInstance(((TestFixture)node).TypeInfo.Type);
                    }
                    ((TestSuiteResult)result).AddResult(RunNode(child, callbacks, output));
                }
            }
            foreach (var callback in callbacks)
            {
                callback.TestFinished(result);
            }
            return result;
        }

        static TestResult RunTest(TestMethod test, TextWriter output)
        {
            var result = test.MakeTestResult();
            var instance = test.Parent.Fixture;
            var hierarchy = Hierarchy(instance.GetType());
            result.StartTime = DateTime.UtcNow;
            var clock = Stopwatch.StartNew();
            try
            {
                foreach (var setUp in hierarchy.SelectMany(t => Declared<SetUpAttribute>(t)))
                {
                    Invoke(setUp, instance);
                }
                var returned = Invoke(test.Method.MethodInfo, instance);
                if (returned is IEnumerator routine)
                {
                    Step(routine, Timeout(test.Method.MethodInfo));
                }
                else if (returned is Task task)
                {
                    Step(Until(task), Timeout(test.Method.MethodInfo));
                    task.GetAwaiter().GetResult();
                }
                result.SetResult(ResultState.Success);
            }
            catch (Exception e)
            {
                result.RecordException(e);
            }
            foreach (var tearDown in Enumerable.Reverse(hierarchy).SelectMany(t => Declared<TearDownAttribute>(t)))
            {
                try
                {
                    Invoke(tearDown, instance);
                }
                catch (Exception e)
                {
                    result.RecordTearDownException(e);
                }
            }
            result.EndTime = DateTime.UtcNow;
            result.Duration = clock.Elapsed.TotalSeconds;
            output.WriteLine($"  {(result.ResultState.Status == TestStatus.Passed ? "Passed" : "Failed")} {test.FullName} [{result.Duration:0.00} s]");
            if (result.ResultState.Status != TestStatus.Passed)
            {
                output.WriteLine("    " + result.Message.Replace("\n", "\n    "));
                output.WriteLine("    " + result.StackTrace?.Replace("\n", "\n    "));
            }
            return result;
        }

        /// <summary>The class and its bases, base first (the order of [SetUp]).</summary>
        static Type[] Hierarchy(Type type)
        {
            var types = new List<Type>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                types.Insert(0, t);
            }
            return types.ToArray();
        }

        static IEnumerable<MethodInfo> Declared<TAttribute>(Type type) where TAttribute : Attribute
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => m.IsDefined(typeof(TAttribute), false));
        }

        static object Invoke(MethodInfo method, object instance)
        {
            try
            {
                return method.Invoke(instance, null);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>A [Timeout(ms)] on the test, else Unity's default for a UnityTest: 180 s.</summary>
        static int Timeout(MethodInfo method)
        {
            var attribute = method.GetCustomAttribute<TimeoutAttribute>(true);
            return attribute == null ? 180000 : (int)attribute.Properties.Get(PropertyNames.Timeout);
        }

        static IEnumerator Until(Task task)
        {
            while (!task.IsCompleted)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Steps the coroutine as the runner does: one frame per yield (a nested IEnumerator runs in place), each frame
        /// an editor update and a player-loop step, which runs the continuations posted to Unity's main-thread
        /// context. An exception from the coroutine ends it and is the test's.
        /// </summary>
        static void Step(IEnumerator routine, int timeoutMs)
        {
            var clock = Stopwatch.StartNew();
            var routines = new Stack<IEnumerator>();
            routines.Push(routine);
            while (routines.Count > 0)
            {
                var current = routines.Peek();
                if (!current.MoveNext())
                {
                    routines.Pop();
                    continue;
                }
                if (current.Current is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }
                UnityHost.Frame();
                PlayerLoop.Step(1f / 60);
                Thread.Sleep(1);
                if (clock.ElapsedMilliseconds > timeoutMs)
                {
                    throw new TimeoutException($"UnityTest exceeded Timeout value of {timeoutMs}ms");
                }
            }
        }
    }
}
