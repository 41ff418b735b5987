/*
 * Keeps a local replica of a server object, applies queued messages to it before the server
 * confirms them, and writes the result into a DataStore. Messages are queued in order. As each
 * server result arrives, Confirm dequeues the oldest message and then accepts it, replays the
 * queue or resets from server state. Types carrying UnpredictableAttribute skip this and store
 * whatever state the server sends. CanReplay gates replay: a message that is unpredictable or
 * needs a full sync stops it until a reset or a confirmation opens it again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LORVIBEX;
using LORVIBEX.ServerObjects;
using LORVIBEX.SyncerInternal;

namespace App.Caching
{
class PredictiveObjectState
{
    ServerObject ServerReplica;
    ServerObjInfo info;
    DataStore dataStore;
    /// <summary>
    /// False for types carrying UnpredictableAttribute; such types build no replica and store
    /// states as received.
    /// </summary>
    bool IsPredictable;
    /// <summary>
    /// While false, queued messages wait in the queue instead of being applied.
    /// </summary>
    bool CanReplay;
    ITimeService timeService;
    /// <summary>
    /// Hooks and updates run against a logger that discards its output.
    /// </summary>
    IGPFLogger logger = new FakeLogger();
    SOID Id;

    class QueuedMessage
    {
        public ServerObjectMessage message;
        public DateTime time;
        public HookPrediction prediction;
        public bool fullSyncRequired;
    }
    
    Queue<QueuedMessage> predictedMessages = new Queue<QueuedMessage>();

    public PredictiveObjectState(Type type, DataStore dataStore, ITimeService timeService, SOID id)
    {
        this.dataStore = dataStore;
        this.timeService = timeService;
        this.info = Registry.GetInfo(type);
        this.IsPredictable = Attribute.GetCustomAttribute(type, typeof(UnpredictableAttribute)) == null;
        this.Id = id;
        if (this.IsPredictable)
        {
            // A blank instance given the object's id. CanReplay starts false, so queued messages
            // are held until the first Reset.
            this.ServerReplica = Activator.CreateInstance(type) as ServerObject;
            ServerObject.SetID(this.ServerReplica, Id);
        }
    }

    public void Reset(ServerObject state)
    {
        if (IsPredictable)
        {
            // The replica becomes a copy carrying the local id, and every still-queued message is
            // then applied on top of it.
            this.ServerReplica = ServerObject.Copy(state);
            ServerObject.SetID(this.ServerReplica, Id);
            this.CanReplay = true;
            this.ReplayPending();
        }
        else
        {
            this.ServerReplica = state;
            this.StoreToDataStore();
        }
    }

    public void EnqueueMessage(ServerObjectMessage msg, DateTime time)
    {
        if (IsPredictable)
        {
            Type type = msg.GetType();
            var prediction = this.info.messageHandlerInfo.GetPredictionType(type);
            var fullSyncRequired = 
                this.info.messageHandlerInfo.GetFullSyncRequired(type);

            var queued = new QueuedMessage();
            queued.fullSyncRequired = fullSyncRequired;
            queued.message = msg;
            queued.time = time;
            queued.prediction = prediction;

            // Correctable messages run their hooks on the replica at once, in addition to any
            // update from RunPredictedMessage.
            if (prediction == HookPrediction.CORRECTABLE)
            {
                Registry.RunMessageHooks(msg, this.ServerReplica, this.logger, timeService);
            }
            this.predictedMessages.Enqueue(queued);

            // The message is applied at once only while replay is open; otherwise it waits for
            // ReplayPending.
            if (CanReplay)
            {
                // run
                this.RunPredictedMessage(queued);
                this.StoreToDataStore();
            }
        }
    }


    public void Confirm(ServerObject remoteState, ServerObjectMessage msg, ServerObject resultState)
    {
        if (IsPredictable)
        {
            // Confirmations pair with queued messages in enqueue order; an empty queue makes
            // Dequeue throw InvalidOperationException.
            QueuedMessage oldestPredict = this.predictedMessages.Dequeue();
            if (resultState != null)
            {
                // forced resync
                this.Reset(resultState);
                return;
            }

            // The unpredictable message was never applied locally, so the server's message is
            // applied now, replay opens again and the remaining queue is applied.
            if (oldestPredict.prediction == HookPrediction.UNPREDICTABLE)
            {
                // update locally from server info
                this.UpdateObject(msg, oldestPredict.time);
                CanReplay = true;
                this.ReplayPending();
            }
            else if (oldestPredict.prediction == HookPrediction.CORRECTABLE)
            {
                // we need to check the output
                string predictedMsgString = ServerObjectMessage.SerializeToString(oldestPredict.message);
                string receivedMsgString = ServerObjectMessage.SerializeToString(msg);
                if (predictedMsgString != receivedMsgString)
                {
                    // hard reset
                    this.ServerReplica = ServerObject.Copy(remoteState);
                    CanReplay = true;
                    this.ReplayPending();
                }
            }
        }
        else
        {
            this.ServerReplica = remoteState;
            this.StoreToDataStore();
        }
    }

    /// <summary>
    /// Drops count queued predictions (throwing if fewer are queued) and then rebuilds from the
    /// given state.
    /// </summary>
    public void Discard(ServerObject state, int count)
    {
        if (IsPredictable)
        {
            for (int i = 0; i < count; i++)
            {
                this.predictedMessages.Dequeue();
            }
            this.Reset(state);
        }
    }

    public void Assign(ServerObject state)
    {
        if (IsPredictable)
        {
            this.Reset(state);
        }
        else
        {
            this.ServerReplica = state;
            this.StoreToDataStore();
        }
    }

    public void ReplayPending()
    {
        // Stops at the first message that closes replay. The store is written even when no message
        // was applied.
        foreach (QueuedMessage queued in this.predictedMessages)
        {
            if (this.CanReplay == false)
            {
                break;
            }

            this.RunPredictedMessage(queued);
        }
        this.StoreToDataStore();
    }

    void RunPredictedMessage(QueuedMessage queued)
    {
        if (queued.prediction == HookPrediction.UNPREDICTABLE || queued.fullSyncRequired)
        {
            // block processing further messages
            this.CanReplay = false;
        }
        else
        {
            this.UpdateObject(queued.message, queued.time);
        }
    }

    void UpdateObject(ServerObjectMessage msg, DateTime time)
    {
        // Exceptions are logged and swallowed, so the environment is always set back to TASK
        // afterwards, not to its earlier value.
        Syncer.SoEnv = Syncer.Env.PREDICTION;
        try
        {
            ServerObject.UpdateBlocking(this.ServerReplica, msg, this.logger);
        }
        catch (Exception exception)
        {
            Platform.Instance.logger.Exception(exception);
        }
        Syncer.SoEnv = Syncer.Env.TASK;
        ServerObject.ClearOutcomes(this.ServerReplica);
        // Each applied message raises UpdateOrder by one.
        this.ServerReplica.UpdateOrder = this.ServerReplica.UpdateOrder + 1;
    }

    void StoreToDataStore()
    {
        try
        {
            // Failures while expanding into the data store are logged and do not propagate.
            ObjectPersister.Expand(this.ServerReplica, dataStore);
        }
        catch (Exception exception)
        {
            Platform.Instance.logger.Exception(exception);
        }
    }
}
}
