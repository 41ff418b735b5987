/*
 * Reports the device clock as the current time and implements delays with a Unity coroutine. The
 * constructor creates a GameObject, kept across scene loads, holding a TimeController. Every Delay
 * overload forwards whole milliseconds to that controller. The controller starts a
 * WaitForSecondsRealtime coroutine and awaits a TaskCompletionSource that the coroutine completes.
 */
using System;
using System.Threading.Tasks;
using System.Collections;
using UnityEngine;

namespace LORVIBEX.Simulation
{
    public class WebGLTimeService : ServerObjects.ITimeService
    {
        public DateTime Now => DateTime.Now;
        public DateTime UtcNow => DateTime.UtcNow;

        /// <summary> True if the time is taken from the actual device time </summary>
        public bool IsRealTime => true;

        TimeController controller;

        public WebGLTimeService()
        {
            // The controller is always null in a new instance, so each construction creates its
            // own GameObject.
            if (controller == null)
            {
                GameObject timeGameObject = new GameObject(global::App.Text.StringTable.GetString357());
                GameObject.DontDestroyOnLoad(timeGameObject);
                controller = timeGameObject.AddComponent<TimeController>();
            }
        }

        public async Task Delay(int milliseconds)
        {
            await controller.Delay(milliseconds);
        }

        public async Task Delay(TimeSpan timespan)
        {
            // The cast truncates, so 1.9 ms becomes 1 ms.
            await controller.Delay((int)timespan.TotalMilliseconds);
        }

        public async Task Delay(int milliseconds, System.Threading.CancellationToken cancellationToken)
        {
            await controller.Delay(milliseconds);
        }

        public async Task Delay(TimeSpan timespan, System.Threading.CancellationToken cancellationToken)
        {
            await controller.Delay((int)timespan.TotalMilliseconds);
        }

        public class TimeController : MonoBehaviour
        {
            public async Task Delay(int milliseconds)
            {
                // Zero or negative delays finish at once without starting a coroutine.
                if (milliseconds > 0)
                {
                    var tcs = new TaskCompletionSource<bool>();
                    StartCoroutine(Wait(milliseconds, tcs));
                    await tcs.Task;
                }
            }

            private IEnumerator Wait(int ms, TaskCompletionSource<bool> tcs)
            {
                // Real time ignores Time.timeScale. For example, 1500 ms becomes a 1.5 second
                // wait.
                yield return new WaitForSecondsRealtime(ms / 1000.0f);
                tcs.SetResult(true);
            }
        }
    }
}
