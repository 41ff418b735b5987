/*
 * Keeps a client-side copy of one server object in step with ordered server updates, while
 * tracking this client's own outgoing messages and their predicted effects. Updates arrive as
 * whole snapshots through ApplyUpdate or are buffered by update order through RecordUpdate.
 * ApplyPendingUpdates applies buffered updates strictly in sequence, notifies registered callbacks
 * and matches this client's own updates to the oldest sent call. Outgoing messages enter sendQueue
 * through EnqueueMessage and move to sentQueue through RotateQueueAfter. CompleteCall and
 * DropStaleCalls take them out of sentQueue, and predictiveState is told of each enqueue,
 * confirmation and discard. completionSource resolves once the first snapshot is applied, and
 * field waiters and named field callbacks sit on top of the plain callback list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using LORVIBEX;
using LORVIBEX.Exceptions;
using LORVIBEX.FieldOperations;
using LORVIBEX.ServerObjects;
using LORVIBEX.SyncerInternal;

namespace App.Caching
{
    internal class ServerObjectSyncer
    {
        /// <summary>
        /// SetCurrentObject is called only from the constructor, so later updates change this one
        /// instance through CopyState and UpdateBlocking instead of replacing it, and references
        /// already handed to callbacks keep pointing at live state.
        /// </summary>
        private ServerObject currentObject;

        public ServerObject CurrentObject()
        {
            return currentObject;
        }

        private void SetCurrentObject(ServerObject value)
        {
            currentObject = value;
        }

        private SOID currentObjectId;

        public SOID CurrentObjectId()
        {
            return currentObjectId;
        }

        private void SetCurrentObjectId(SOID value)
        {
            currentObjectId = value;
        }

        public bool IsCompleted()
        {
            return completionSource.Task.IsCompleted;
        }

        /// <summary>
        /// Each entry receives CurrentObject after every update applied from the buffer. The same
        /// delegate may appear more than once.
        /// </summary>
        private List<IValueSink> callbacks;
        /// <summary>
        /// Resolves when the first snapshot has gone through ApplyUpdate. Fail faults it and Cancel
        /// cancels it, but only while it is still pending.
        /// </summary>
        public TaskCompletionSource<bool> completionSource;
        /// <summary>
        /// Keyed first by field name, then by the callback's object type; each inner value is the
        /// binding shared by every observer of that pair.
        /// </summary>
        private Dictionary<string, Dictionary<Type, IValueBinding>> fieldBindings;
        private Type objectType;
        /// <summary>
        /// Buffered successful updates keyed by update order; ApplyPendingUpdates consumes them one
        /// order at a time.
        /// </summary>
        private Dictionary<ulong, PendingUpdate> pendingUpdates;
        private ITimeService timeService;
        private CancellationToken cancellationToken;
        private IGPFLogger logger;
        private PredictiveObjectState predictiveState;
        private ServerObjInfo objectInfo;
        /// <summary>
        /// Calls enqueued but not yet moved by RotateQueueAfter, oldest first.
        /// </summary>
        private LinkedList<PendingRequest> sendQueue;
        /// <summary>
        /// Calls handed to RotateQueueAfter that await acknowledgement, oldest first; CompleteCall
        /// always settles the first one.
        /// </summary>
        private LinkedList<PendingRequest> sentQueue;

        /// <summary>
        /// Delay CheckForStaleCalls waits before checking which sent calls are still unanswered.
        /// </summary>
        public static readonly TimeSpan changeCheckDelay = TimeSpan.FromSeconds(3);
        public static readonly TimeSpan staleCallTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The default object must exist before SetID stamps the id on it. When logging is off, the
        /// FakeLogger replaces the platform logger only for message application in
        /// ApplyPendingUpdates; every other error still reaches the platform logger.
        /// </summary>
        public ServerObjectSyncer(SOID id, Type type, ITimeService time, DataStore store, CancellationToken token, bool logging)
        {
            SetCurrentObjectId(id);
            objectType = type;
            callbacks = new List<IValueSink>();
            fieldBindings = new Dictionary<string, Dictionary<Type, IValueBinding>>();
            pendingUpdates = new Dictionary<ulong, PendingUpdate>();
            sendQueue = new LinkedList<PendingRequest>();
            sentQueue = new LinkedList<PendingRequest>();
            timeService = time;
            cancellationToken = token;
            SetCurrentObject(ServerObject.CreateDefault(type));
            objectInfo = Registry.GetInfo(id);
            ServerObject.SetID(CurrentObject(), id);
            completionSource = new TaskCompletionSource<bool>();
            predictiveState = new PredictiveObjectState(type, store, time, id);
            if (logging)
                logger = Platform.Instance.logger;
            else
                logger = new FakeLogger();
        }

        /// <summary>
        /// Before the first snapshot, the failure reaches anyone awaiting completionSource as a
        /// SyncException; after it, the task is already settled, so the message is only logged as a
        /// warning.
        /// </summary>
        public void Fail(string message)
        {
            if (!completionSource.Task.IsCompleted)
                completionSource.SetException(new SyncException(message));
            else
                Platform.Instance.logger.Warning(message);
        }

        /// <summary>
        /// State is copied only when the snapshot is newer than the local copy, or when both orders
        /// are 0, as for a first snapshot onto the default object. Example: local order 5 and
        /// snapshot 7 copies; snapshot 3 is not copied, but the remaining steps still run against
        /// the order-5 copy.
        /// </summary>
        public void ApplyUpdate(ServerObject update)
        {
            if (update.UpdateOrder > CurrentObject().UpdateOrder || (update.UpdateOrder == 0 && CurrentObject().UpdateOrder == 0))
            {
                ObjectCopier.CopyState(update, CurrentObject());
                ServerObject.SetID(CurrentObject(), update.Id);
            }

            DataStore.PauseListeners();
            try
            {
                // Stale calls are dropped against the new order before prediction is reset from
                // the snapshot. Buffered updates that now follow on are applied, and ones at or
                // below the order are pruned.
                DropStaleCalls();
                predictiveState.Reset(update);
                ApplyPendingUpdates();
                PrunePendingUpdates();
                // During the first snapshot completionSource is still pending, so callbacks are
                // not notified here; only updates applied from the buffer notify them.
                if (completionSource.Task.IsCompleted)
                    NotifyCallbacks();
            }
            finally
            {
                // Listeners resume and the first snapshot resolves even when a buffered update
                // throws. The result is set after listeners resume, so code awaiting the first
                // snapshot resumes against the applied object.
                DataStore.ResumeListeners();
                if (!completionSource.Task.IsCompleted)
                    completionSource.SetResult(true);
            }
        }

        /// <summary>
        /// Iterates a copy of the list, so a callback that adds or removes callbacks does not
        /// change the list being walked. An exception from one callback is logged and the rest
        /// still run.
        /// </summary>
        public void NotifyCallbacks()
        {
            if (CurrentObject() == null)
                throw new Exception(StringTable.GetString214());
            var safeInvokeListeners = callbacks.ToArray();
            foreach (var callbackHandler in safeInvokeListeners)
                try
                {
                    callbackHandler.Accept(CurrentObject());
                }
                catch (Exception error)
                {
                    Platform.Instance.logger.Exception(error);
                }
        }

        /// <summary>
        /// Cancels only a pending first-snapshot wait; once it is settled, this does nothing.
        /// </summary>
        public void Cancel()
        {
            if (!completionSource.Task.IsCompleted)
                completionSource.SetCanceled();
        }

        /// <summary>
        /// Always settles the oldest sent call, so acknowledgements must arrive in send order and
        /// sentQueue must not be empty. If that call's response was already cancelled or faulted,
        /// for example by the 30-second timer, one prediction is still discarded for the one call
        /// removed.
        /// </summary>
        public void CompleteCall(ServerObjectMessage message, bool success, string errorMessage, ServerObject fullObject)
        {
            PendingRequest call = sentQueue.First.Value;
            sentQueue.RemoveFirst();

            if (!call.ResponseSource.Task.IsCanceled && !call.ResponseSource.Task.IsFaulted)
            {
                if (success)
                {
                    predictiveState.Confirm(CurrentObject(), message, fullObject);
                    call.ResponseSource.SetResult(message);
                }
                else
                {
                    predictiveState.Discard(CurrentObject(), 1);
                    call.ResponseSource.SetException(new UpdateException(errorMessage));
                }
            }
            else
                predictiveState.Discard(CurrentObject(), 1);
        }

        /// <summary>
        /// sendQueue is checked first because its calls are newer than any already in sentQueue.
        /// </summary>
        private PendingRequest LastCall()
        {
            if (sendQueue.Count > 0)
                return sendQueue.Last.Value;
            if (sentQueue.Count > 0)
                return sentQueue.Last.Value;
            return null;
        }

        /// <summary>
        /// Sequence numbers continue from the newest call, or from the object's next update order
        /// when no call is outstanding. Example: order 5 with both queues empty gives 6; a second
        /// message enqueued before the first is acknowledged gives 7.
        /// </summary>
        public async Task<TaskCompletionSource<ServerObjectMessage>> EnqueueMessage(ServerObjectMessage message)
        {
            var call = new PendingRequest();
            call.Message = message;
            call.ResponseSource = new TaskCompletionSource<ServerObjectMessage>();
            call.SendCompletionSource = new TaskCompletionSource<bool>();
            PendingRequest previous = LastCall();
            sendQueue.AddLast(call);

            TimeService.Current = timeService;
            predictiveState.EnqueueMessage(message, timeService.Now);

            // Only the leading run of flagged sent calls is scanned, and the last of that run is
            // awaited. Example: [flagged A, flagged B, C] waits on B. WhenAny keeps a faulted or
            // cancelled response from throwing here.
            if (previous != null)
            {
                call.Sequence = previous.Sequence + 1;
                PendingRequest blocking = null;
                foreach (var sent in sentQueue)
                    if (sent.Flagged)
                        blocking = sent;
                    else
                        break;
                if (blocking != null)
                    await Task.WhenAny(blocking.ResponseSource.Task);
            }
            else
                call.Sequence = CurrentObject().UpdateOrder + 1;
            // The 30-second timer starts only now, after any wait for flagged calls.
            WaitForResponse(call);
            return call.ResponseSource;
        }

        /// <summary>
        /// Moves the oldest queued call to sentQueue before awaiting, so calls must come in the
        /// same order as EnqueueMessage. A failed send task is logged, and SendCompletionSource is
        /// still set to true.
        /// </summary>
        public async void RotateQueueAfter(Task task)
        {
            PendingRequest call = sendQueue.First.Value;
            sendQueue.RemoveFirst();
            sentQueue.AddLast(call);

            try
            {
                await task;
            }
            catch (Exception error)
            {
                Platform.Instance.logger.Exception(error);
            }

            call.SendCompletionSource.SetResult(true);
        }

        /// <summary>
        /// If 30 seconds pass first, the timer settles the response itself. A cancelled token
        /// cancels it and logs a warning; otherwise it faults with TimeoutException. The call stays
        /// in sentQueue either way, and CompleteCall later finds the settled task and only discards
        /// prediction.
        /// </summary>
        private async void WaitForResponse(PendingRequest call)
        {
            Task timeout = timeService.Delay(TimeSpan.FromSeconds(30), cancellationToken);
            call.TimeoutTask = timeout;
            Task first = await Task.WhenAny(call.ResponseSource.Task, timeout);

            // TimeoutTask is checked so that only the newest timer acts: a restart by
            // ResetQueuedCalls or RequeueAll replaces it, and older timers then do nothing.
            if (first == timeout && call.TimeoutTask == timeout && !call.ResponseSource.Task.IsCompleted)
            {
                if (timeout.IsCanceled)
                {
                    call.ResponseSource.SetCanceled();
                    Platform.Instance.logger.Warning(string.Format(StringTable.GetString358(), CurrentObjectId()));
                }
                else
                {
                    Exception error = new TimeoutException(string.Format(StringTable.GetString359(), CurrentObjectId(), call.Message.GetType().Name));
                    call.ResponseSource.SetException(error);
                }
            }
        }

        /// <summary>
        /// Successful updates are buffered by order, and a full object is kept in preference to a
        /// message. A second update for the same order replaces the first. Failed updates from
        /// others are neither buffered nor acknowledged.
        /// </summary>
        public void RecordUpdate(ServerObjectMessage message, ulong order, bool success, string errorMessage, ServerObject fullObject, bool isOwnUpdate)
        {
            // A failed update of this client's own message is a failed acknowledgement of the
            // oldest sent call; only successful updates are buffered.
            if (message != null && !success && isOwnUpdate) CompleteCall(message, false, errorMessage, fullObject);

            if (success)
            {
                PendingUpdate update = new PendingUpdate();
                update.IsOwnUpdate = isOwnUpdate;
                if (fullObject != null)
                    update.Payload = fullObject;
                else if (message != null)
                    update.Payload = message;
                pendingUpdates[order] = update;
            }

            if (CurrentObject() != null)
                ApplyPendingUpdates();
        }

        /// <summary>
        /// Payload holds either a ServerObjectMessage or a ServerObject, and ApplyPendingUpdates
        /// tells them apart by casting.
        /// </summary>
        internal class PendingUpdate
        {
            public object Payload;
            public bool IsOwnUpdate;
        }

        /// <summary>
        /// Applies buffered updates only while the next consecutive order is present. Example:
        /// local order 5 with 6, 7 and 9 buffered applies 6 and 7, then stops until 8 arrives.
        /// </summary>
        private void ApplyPendingUpdates()
        {
            while (pendingUpdates.TryGetValue(CurrentObject().UpdateOrder + 1, out var pending))
            {
                Syncer.SoEnv = Syncer.Env.CLIENT;
                var message = pending.Payload as ServerObjectMessage;
                var fullObject = pending.Payload as ServerObject;

                if (message != null)
                {
                    // A message type that needs a full sync cannot be applied step by step. The
                    // environment is set back to TASK before throwing, so it is not left as
                    // CLIENT.
                    if (objectInfo.messageHandlerInfo.GetFullSyncRequired(message.GetType()))
                    {
                        Syncer.SoEnv = Syncer.Env.TASK;
                        throw new Exception(StringTable.GetString215() + CurrentObject().GetType().FullName + StringTable.GetString60() + message.GetType().FullName);
                    }

                    // A failing message is logged and its order is still consumed, so one bad
                    // message does not hold up the updates behind it.
                    try
                    {
                        ServerObject.UpdateBlocking(CurrentObject(), message, logger);
                    }
                    catch (Exception error)
                    {
                        Platform.Instance.logger.Exception(error);
                    }

                    Syncer.SoEnv = Syncer.Env.TASK;
                    ServerObject.ClearOutcomes(CurrentObject());
                    CurrentObject().UpdateOrder++;
                }
                else
                {
                    // Here the order is advanced before the copy, and the buffered entry is then
                    // removed under the advanced order.
                    CurrentObject().UpdateOrder++;
                    ObjectCopier.CopyState(fullObject, CurrentObject());
                }

                pendingUpdates.Remove(CurrentObject().UpdateOrder);

                NotifyCallbacks();
                // Own updates acknowledge the oldest sent call. Other updates come from
                // elsewhere, so stale calls are dropped and prediction is rebuilt on the new
                // state.
                if (pending.IsOwnUpdate)
                    CompleteCall(message, true, StringTable.GetString38(), fullObject);
                else
                {
                    DropStaleCalls();
                    predictiveState.Assign(CurrentObject());
                }
            }
        }

        /// <summary>
        /// Keys are collected first because removing from a Dictionary while enumerating it throws.
        /// Example: order 10 with 8, 10 and 12 buffered removes 8 and 10 and keeps 12.
        /// </summary>
        private void PrunePendingUpdates()
        {
            if (CurrentObject() == null)
                return;
            var outdated = new List<ulong>();
            foreach (var entry in pendingUpdates)
            {
                var order = entry.Key;
                if (CurrentObject().UpdateOrder >= order)
                    outdated.Add(order);
            }

            for (var index = 0; index < outdated.Count; index++)
            {
                var order = outdated[index];
                pendingUpdates.Remove(order);
            }
        }

        public ulong GetUpdateOrder()
        {
            if (CurrentObject() == null)
                return 0;
            return CurrentObject().UpdateOrder;
        }

        /// <summary>
        /// Sent calls are listed before queued ones, the order in which they leave the client.
        /// </summary>
        public override string ToString()
        {
            string text = string.Format(StringTable.GetString216(), objectType.Name, CurrentObjectId(), CurrentObject().UpdateOrder, sendQueue.Count + sentQueue.Count);
            if (sendQueue.Count + sentQueue.Count == 0)
                text += StringTable.GetString217();
            else
            {
                foreach (var sent in sentQueue)
                    text += StringTable.GetString218() + sent.Message.GetType().Name;
                foreach (var queued in sendQueue)
                    text += StringTable.GetString219() + queued.Message.GetType().Name;
            }

            return text;
        }

        /// <summary>
        /// Reads the member from the owner's current object, not from the argument passed to
        /// Evaluate, and completes the wait the first time Condition holds.
        /// </summary>
        private sealed class FieldWaiter
        {
            public bool UsesProperty;
            public PropertyInfo TargetProperty;
            public ServerObjectSyncer Owner;
            public FieldInfo TargetField;
            public IFieldOperation Condition;
            public Type ValueType;
            public TaskCompletionSource<bool> Completion;

            internal void Evaluate(ServerObject serverObject)
            {
                object value;
                if (UsesProperty)
                    value = TargetProperty.GetValue(Owner.CurrentObject());
                else
                    value = TargetField.GetValue(Owner.CurrentObject());
                // A later callback that still meets the condition, or one after the wait was
                // cancelled, finds the result already set; the waiter removes its callback after
                // the await.
                if (Condition.Satisfied(value, ValueType))
                    Completion.TrySetResult(true);
            }
        }

        /// <summary>
        /// Looks for a public field by name first and falls back to a property, throwing when
        /// neither exists. If the condition already holds, it returns without registering anything.
        /// Otherwise it checks again after each callback notification until the condition holds,
        /// and a cancelled token ends the await with a TaskCanceledException.
        /// </summary>
        public async Task WaitForFieldValue(string fieldName, IFieldOperation operation, CancellationToken token)
        {
            var waiter = new FieldWaiter();
            waiter.Owner = this;
            waiter.Condition = operation;
            waiter.UsesProperty = false;
            waiter.TargetField = objectType.GetField(fieldName);
            waiter.TargetProperty = null;
            if (waiter.TargetField == null)
            {
                waiter.UsesProperty = true;
                waiter.TargetProperty = objectType.GetProperty(fieldName);
                if (waiter.TargetProperty == null)
                    throw new ArgumentException(StringTable.GetString260() + fieldName + StringTable.GetString261() + objectType.Name);
                waiter.ValueType = waiter.TargetProperty.PropertyType;
                object value = waiter.TargetProperty.GetValue(CurrentObject());
                if (!waiter.Condition.Satisfied(value, waiter.ValueType))
                {
                    // The wait ends when the condition is met or the token is cancelled.
                    waiter.Completion = new TaskCompletionSource<bool>(token);
                    AddCallback<ServerObject>(waiter.Evaluate, false);
                    try
                    {
                        using (token.Register(() => waiter.Completion.TrySetCanceled()))
                            await waiter.Completion.Task;
                    }
                    finally
                    {
                        RemoveCallback<ServerObject>(waiter.Evaluate);
                    }
                }
            }
            else
            {
                // Mirrors the property branch above, using the field's declared type.
                waiter.ValueType = waiter.TargetField.FieldType;
                object value = waiter.TargetField.GetValue(CurrentObject());
                if (!waiter.Condition.Satisfied(value, waiter.ValueType))
                {
                    waiter.Completion = new TaskCompletionSource<bool>(token);
                    AddCallback<ServerObject>(waiter.Evaluate, false);
                    try
                    {
                        using (token.Register(() => waiter.Completion.TrySetCanceled()))
                            await waiter.Completion.Task;
                    }
                    finally
                    {
                        RemoveCallback<ServerObject>(waiter.Evaluate);
                    }
                }
            }
        }

        /// <summary>
        /// Flagging sent calls after a reconnect makes new sends wait for them, and clearing
        /// TimeoutTask stops their old timers from firing.
        /// </summary>
        public void ResetQueuedCalls()
        {
            // StaleCheckTask and MissedStaleCheck are cleared as well, so a stale check started
            // before the reset no longer marks these calls.
            foreach (var call in sentQueue)
            {
                call.TimeoutTask = null;
                call.StaleCheckTask = null;
                call.MissedStaleCheck = false;
                call.Flagged = true;
            }
        }

        /// <summary>
        /// Starts a new 30-second timer for every sent call, which replaces any earlier timer
        /// through TimeoutTask, then schedules a stale check.
        /// </summary>
        public void RequeueAll()
        {
            foreach (var call in sentQueue)
                WaitForResponse(call);
            CheckForStaleCalls();
        }

        /// <summary>
        /// Each call records this check's delay. After 3 seconds, only unanswered calls still
        /// holding that delay are marked as having missed a check, so a newer check takes over the
        /// marking. If any sent call has no started timer, every sent call gets StartedAt set to
        /// now.
        /// </summary>
        private async void CheckForStaleCalls()
        {
            Task delay = timeService.Delay(changeCheckDelay);
            bool anyTimerNotStarted = false;
            DateTime now = timeService.Now;
            foreach (var call in sentQueue)
                if (!call.IsTimerStarted)
                {
                    anyTimerNotStarted = true;
                    break;
                }

            foreach (var call in sentQueue)
            {
                call.StaleCheckTask = delay;
                if (anyTimerNotStarted)
                {
                    call.IsTimerStarted = true;
                    call.StartedAt = now;
                }
            }

            await delay;
            var changed = false;
            foreach (var call in sentQueue)
            {
                var response = call.ResponseSource.Task;
                if (!response.IsCompleted)
                    if (call.StaleCheckTask == delay)
                    {
                        call.MissedStaleCheck = true;
                        changed = true;
                    }
                    else if (call.IsTimedOut(timeService))
                    {
                        changed = true;
                    }
            }

            if (changed)
                DropStaleCalls();
        }

        /// <summary>
        /// Drops calls only from the front and stops at the first call that is not stale. Example:
        /// [A stale, B live, C stale] drops A alone and discards one prediction. Dropped calls
        /// resolve with null, and TrySetResult leaves responses that were already settled as they
        /// are.
        /// </summary>
        private void DropStaleCalls()
        {
            var stale = new List<PendingRequest>();
            while (sentQueue.Count > 0)
            {
                var call = sentQueue.First.Value;
                if (call.IsStale(timeService, CurrentObject().UpdateOrder))
                {
                    sentQueue.RemoveFirst();
                    stale.Add(call);
                }
                else
                    break;
            }

            if (stale.Count > 0)
            {
                predictiveState.Discard(CurrentObject(), stale.Count);
                foreach (var call in stale)
                    call.ResponseSource.TrySetResult(null);
            }
        }

        /// <summary>
        /// Each added copy of a delegate is notified, and RemoveCallback removes one copy per call.
        /// With invokeNow, a callback that throws is logged and stays registered.
        /// </summary>
        public void AddCallback(Action callback, bool invokeNow)
        {
            var handler = new ServerObjectCallback<ServerObject>(callback);
            callbacks.Add(handler);
            if (invokeNow)
            {
                try
                {
                    handler.Accept(CurrentObject());
                }
                catch (Exception error)
                {
                    Platform.Instance.logger.Exception(error);
                }
            }
        }

        public bool HasCallback(Action callback)
        {
            foreach (var handler in callbacks)
                if (handler.Matches(callback))
                    return true;
            return false;
        }

        public void RemoveCallback(Action callback)
        {
            for (var index = 0; index < callbacks.Count; index++)
            {
                if (callbacks[index].Matches(callback))
                {
                    callbacks.RemoveAt(index);
                    return;
                }
            }

            throw new ArgumentException(StringTable.GetString220());
        }

        /// <summary>
        /// TObject must be the synced type or a base of it, so that the handler can receive
        /// CurrentObject.
        /// </summary>
        public void AddCallback<TObject>(Action<TObject> callback, bool invokeNow) where TObject : ServerObject
        {
            Type type = typeof(TObject);
            if (type.IsAssignableFrom(objectType))
            {
                var handler = new ServerObjectCallback<TObject>(callback);
                callbacks.Add(handler);
                if (invokeNow)
                {
                    try
                    {
                        handler.Accept(CurrentObject());
                    }
                    catch (Exception error)
                    {
                        Platform.Instance.logger.Exception(error);
                    }
                }
            }
            else
                throw new ArgumentException(string.Format(StringTable.GetString221(), type, objectType));
        }

        public bool HasCallback<TObject>(Action<TObject> callback) where TObject : ServerObject
        {
            foreach (var handler in callbacks)
                if (handler.Matches(callback))
                    return true;
            return false;
        }

        public void RemoveCallback<TObject>(Action<TObject> callback) where TObject : ServerObject
        {
            for (var index = 0; index < callbacks.Count; index++)
            {
                if (callbacks[index].Matches(callback))
                {
                    callbacks.RemoveAt(index);
                    return;
                }
            }

            throw new ArgumentException(StringTable.GetString220());
        }

        /// <summary>
        /// One FieldWatcher per field name and TObject is shared by all its observers and
        /// registered once as an ordinary callback; later observers only join its binding.
        /// </summary>
        public void AddNamedCallback<TObject, TValue>(string fieldName, Action<TObject, string, TValue, TValue> callback, bool invokeNow) where TObject : ServerObject
        {
            Type type = typeof(TObject);
            if (type.IsAssignableFrom(objectType))
            {
                if (!fieldBindings.ContainsKey(fieldName))
                    fieldBindings.Add(fieldName, new Dictionary<Type, IValueBinding>());
                if (!fieldBindings[fieldName].ContainsKey(type))
                {
                    var watcher = new FieldWatcher<TObject, TValue>(CurrentObject(), fieldName);
                    fieldBindings[fieldName].Add(type, watcher);
                    AddCallback<TObject>(new Action<TObject>(watcher.Assign), false);
                }

                IValueBinding binding = fieldBindings[fieldName][type];
                var observer = new ActionObserver<TObject, TValue>(callback);
                binding.Register(observer);
                if (invokeNow)
                {
                    // On the immediate call, the previous value is default(TValue) for value types
                    // and null otherwise. Example: TValue int gives 0.
                    object previous = null;
                    if (!typeof(TValue).IsClass)
                        previous = default(TValue);
                    try
                    {
                        observer.UpdateField(CurrentObject(), fieldName, previous, binding.Current());
                    }
                    catch (Exception error)
                    {
                        Platform.Instance.logger.Exception(error);
                    }
                }
            }
            else
                throw new ArgumentException(string.Format(StringTable.GetString221(), type, objectType));
        }

        /// <summary>
        /// Returns false rather than throwing when no binding exists for the name and type.
        /// </summary>
        public bool HasNamedCallback<TObject, TValue>(string fieldName, Action<TObject, string, TValue, TValue> callback) where TObject : ServerObject
        {
            if (!fieldBindings.ContainsKey(fieldName))
                return false;
            Type type = typeof(TObject);
            if (!fieldBindings[fieldName].ContainsKey(type))
                return false;
            return fieldBindings[fieldName][type].HasObserver(callback);
        }

        /// <summary>
        /// Throws when no binding exists. When the last observer leaves, the watcher's callback,
        /// the binding and an empty field-name entry are all removed, so a later AddNamedCallback
        /// builds a fresh watcher.
        /// </summary>
        public void RemoveNamedCallback<TObject, TValue>(string fieldName, Action<TObject, string, TValue, TValue> callback) where TObject : ServerObject
        {
            if (!fieldBindings.ContainsKey(fieldName))
                throw new ArgumentException(StringTable.GetString220());
            Type type = typeof(TObject);
            if (!fieldBindings[fieldName].ContainsKey(type))
                throw new ArgumentException(StringTable.GetString220());
            IValueBinding binding = fieldBindings[fieldName][type];
            binding.Remove(callback);
            if (binding.HasNoObservers)
            {
                RemoveCallback<TObject>(new Action<TObject>(binding.Assign));
                fieldBindings[fieldName].Remove(type);
                if (fieldBindings[fieldName].Count == 0)
                    fieldBindings.Remove(fieldName);
            }
        }
    }
}
