/*
 * Registered for the whole assembly by the attribute below, it hooks Unity's test runner so that
 * ServerObjectTest fixtures are torn down after each finished test.
 */
using LORVIBEX.ServerObjects;
using NUnit.Framework;
using Newtonsoft.Json;
using UnityEngine.TestRunner;
using LORVIBEX;

[assembly: TestRunCallback(typeof(LORVIBEXEditor.ServerObjectTestCallbacks))]

namespace LORVIBEXEditor
{
    public class ServerObjectTestCallbacks : ITestRunCallback
    {
        public void RunStarted(NUnit.Framework.Interfaces.ITest testsToRun)
        {

        }

        public void RunFinished(NUnit.Framework.Interfaces.ITestResult testResults)
        {
        }

        public void TestStarted(NUnit.Framework.Interfaces.ITest test)
        {
        }

        /// <summary>
        /// Any null along the chain, or a fixture of another type, makes this a no-op.
        /// </summary>
        public void TestFinished(NUnit.Framework.Interfaces.ITestResult result)
        {
            (result?.Test?.Parent?.Fixture as ServerObjectTest)?.TearDown();
        }
    }
}
