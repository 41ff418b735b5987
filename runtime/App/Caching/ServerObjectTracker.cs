/*
 * Maps each SOID to a ServerObjectSyncer and forwards per-object requests to it: applied updates
 * and recorded results, message enqueueing and queue rotation, readiness and field waits, and
 * callback registration. A syncer lives from Track until Untrack or UntrackWithReason, and both of
 * those release its waiters before removing it. The time service, data store, cancellation token
 * and logging flag passed to the constructor are shared by every syncer it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using LORVIBEX;
using LORVIBEX.FieldOperations;
using LORVIBEX.ServerObjects;

namespace App.Caching
{
    /// <summary>
    /// Keeps one ServerObjectSyncer per tracked id. Most members index the dictionary directly, so
    /// calling them with an untracked id throws KeyNotFoundException; only the Untrack methods,
    /// IsTracked, WaitUntilReady and WaitForFieldValueAsync check first.
    /// </summary>
    class ServerObjectTracker
    {
        private readonly ITimeService timeService;
        private readonly DataStore dataStore;
        private readonly CancellationToken cancellationToken;
        private bool enableLogging;
        /// <summary>
        /// Keyed by SOID, so SOID's equality decides whether two ids name the same tracked object.
        /// </summary>
        Dictionary<SOID, ServerObjectSyncer> states = new Dictionary<SOID, ServerObjectSyncer>();

        public ServerObjectTracker(ITimeService timeService, DataStore dataStore, CancellationToken cancellationToken, bool enableLogging)
        {
            this.timeService = timeService;
            this.dataStore = dataStore;
            this.cancellationToken = cancellationToken;
            this.enableLogging = enableLogging;
        }

        public void Track(SOID id, Type type)
        {
            ServerObjectSyncer state = new ServerObjectSyncer(id, type, timeService, dataStore, cancellationToken, enableLogging);
            // Dictionary.Add throws if the id is already tracked, so Untrack first before tracking
            // it again.
            states.Add(id, state);
        }

        public void UntrackWithReason(SOID id, string reason)
        {
            if (states.ContainsKey(id))
            {
                // Fail runs before removal so that anyone waiting on this syncer is released with
                // the reason.
                states[id].Fail(reason);
                states.Remove(id);
            }
        }

        public void UpdateObject(ServerObject obj)
        {
            // The syncer is found by the object's own Id, so obj must carry the id it was tracked
            // under.
            states[obj.Id].ApplyUpdate(obj);
        }

        public void Untrack(SOID id)
        {
            if (states.ContainsKey(id))
            {
                // Cancel runs before removal so that pending waiters are released instead of
                // hanging.
                states[id].Cancel();
                states.Remove(id);
            }
        }

        public bool IsTracked(SOID id)
        {
            return states.ContainsKey(id);
        }

        public ServerObject GetObject(SOID id)
        {
            return states[id].CurrentObject();
        }

        public async Task WaitUntilReady(SOID id, bool flag = false)
        {
            if (!this.IsTracked(id))
            {
                // An untracked id fails at once instead of waiting for a later Track.
                throw new Exception("Object not loaded: " + id);
            }
            // Completes when the syncer's completion source does, so a failed or cancelled syncer
            // rethrows here.
            await states[id].completionSource.Task;
        }

        public async Task WaitForFieldValueAsync(SOID id, string fieldName, IFieldOperation fieldOperation, CancellationToken cancellationToken)
        {
            if (!this.IsTracked(id))
            {
                throw new Exception("Object not loaded: " + id);
            }
            await states[id].WaitForFieldValue(fieldName, fieldOperation, cancellationToken);
        }

        public async Task<TaskCompletionSource<ServerObjectMessage>> EnqueueMessageAsync(  SOID id, ServerObjectMessage message)
        {
            // The returned completion source is not awaited here; the caller decides when to wait
            // for the message's result.
            return await states[id].EnqueueMessage(message);
        }

        public void AttachTask(SOID id, Task sendTask)
        {
            states[id].RotateQueueAfter(sendTask);
        }

        public bool IsReady(SOID id)
        {
            return states[id].IsCompleted();
        }

        public void ApplyUpdate(
            SOID id
,           ServerObjectMessage message
,           ulong order
,           bool success
,           string errorMsg
,           ServerObject fullState
,           bool isOwnUpdate
        )
        {
            // The six values go unchanged to the syncer's RecordUpdate; the tracker adds only the
            // lookup by id.
            states[id].RecordUpdate(message, order, success, errorMsg, fullState, isOwnUpdate);
        }

        public void ResetQueuedCalls()
        {
            // Runs on every tracked syncer in dictionary order. No syncer is removed, so later
            // calls by id still find them.
            foreach (KeyValuePair<SOID, ServerObjectSyncer> pair in states)
            {
                pair.Value.ResetQueuedCalls();
            }
        }

        public void RequeueAll()
        {
            foreach (KeyValuePair<SOID, ServerObjectSyncer> pair in states)
            {
                pair.Value.RequeueAll();
            }
        }

        public ulong GetOrder(SOID id)
        {
            return states[id].GetUpdateOrder();
        }

        public void AddCallback(SOID id, Action cb, bool invokeNow = true)
        {
            // The plain, typed and field-named callback families each forward to their own syncer
            // methods, so Has and Clear look in the family that the callback was added through.
            states[id].AddCallback(cb, invokeNow);
        }

        public bool HasCallback(SOID id, Action cb)
        {
            return states[id].HasCallback(cb);
        }

        public void ClearCallback(SOID id, Action cb)
        {
            states[id].RemoveCallback(cb);
        }

        public void AddCallback<T>(SOID id, Action<T> cb, bool invokeNow = true) where T : ServerObject
        {
            states[id].AddCallback<T>(cb, invokeNow);
        }

        public bool HasCallback<T>(SOID id, Action<T> cb) where T : ServerObject
        {
            return states[id].HasCallback<T>(cb);
        }

        public void ClearCallback<T>(SOID id, Action<T> cb) where T : ServerObject
        {
            states[id].RemoveCallback<T>(cb);
        }

        public void AddFieldCallback<T, TField>(SOID id, string fieldName, Action<T, string, TField, TField> cb, bool invokeNow = true) where T : ServerObject
        {
            // For field callbacks the syncer gets fieldName as well, so Has and Clear must use the
            // same fieldName, T and TField that were used when the callback was added.
            states[id].AddNamedCallback<T, TField>(fieldName, cb, invokeNow);
        }

        public bool HasFieldCallback<T, TField>(SOID id, string fieldName, Action<T, string, TField, TField> cb) where T : ServerObject
        {
            return states[id].HasNamedCallback<T, TField>(fieldName, cb);
        }

        public void ClearFieldCallback<T, TField>(SOID id, string fieldName, Action<T, string, TField, TField> cb) where T : ServerObject
        {
            states[id].RemoveNamedCallback<T, TField>(fieldName, cb);
        }

        public override string ToString()
        {
            List<string> txt = new List<string>();
            // The first line is a string-table format filled with the tracked count. Each syncer
            // then adds its own ToString, and the parts are joined with another string-table
            // separator.
            txt.Add(String.Format(StringTable.GetString223(), states.Count));
            foreach (KeyValuePair<SOID, ServerObjectSyncer> pair in states)
            {
                txt.Add(pair.Value.ToString());
            }
            return String.Join(StringTable.GetString182(), txt);
        }
    }
}
