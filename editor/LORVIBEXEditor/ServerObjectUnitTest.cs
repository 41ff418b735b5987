/*
 * Lets a subclass write an async Run that Unity's coroutine test runner drives frame by frame
 * until the task completes.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine.TestTools;

namespace LORVIBEXEditor
{
    public abstract class ServerObjectUnitTest
    {
        private Task runningTask;
        public abstract Task Run();

        [UnityTest]
        public IEnumerator Test()
        {
            runningTask = Run();

            while (runningTask == null || !runningTask.IsCompleted)
            {
                yield return null;
            }
            // GetResult rethrows any exception from Run, so the test fails instead of ending
            // quietly.
            runningTask.GetAwaiter().GetResult();
            yield break;
        }
    }
}
