using System;
using System.Reflection;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORVIBEX;
using LORVIBEX.ServerObjects;
using LORVIBEX.SyncerInternal;

namespace LORVIBEXEditor
{
    /// <summary>
    /// Harness that holds one server object of type T, feeds it messages as a client or another
    /// server object would, and returns what it sends in reply. The serialized snapshot in
    /// unchangedSOBytes is the real state between deliveries. Each delivery checks the live object
    /// against it, runs hooks and checks again, rebuilds a fresh copy from it, runs the update and
    /// takes a new snapshot. Where required, it also replays the update on a second copy to confirm
    /// the result is the same.
    /// </summary>
    public class SOUnitTester<T> where T : ServerObject, new()
    {

        /// <summary>
        /// Static, so every tester of the same T shares this logger, read from Platform.Instance
        /// when the type is first used.
        /// </summary>
        private static IGPFLogger logger = Platform.Instance.logger;

        /// <summary>
        /// Passed only to the verification replay in DeliverMessage, so that second run logs here
        /// instead of to the platform logger.
        /// </summary>
        private static IGPFLogger fakeLogger = new FakeLogger();

        /// <summary>
        /// Public, but replaced by a fresh copy built from the snapshot on each delivery, so a
        /// reference kept by a test points at the previous state after the next send.
        /// </summary>
        public T so;

        /// <summary>
        /// Identity stamped onto every copy built by GetCurrentSO, because the snapshot is
        /// deserialized without it being reapplied.
        /// </summary>
        private SOID<T> soid;

        /// <summary>
        /// Count of completed deliveries, starting at 0; it advances only after the update and any
        /// verification succeed.
        /// </summary>
        private ulong currentUpdateOrder;

        private ServerObjInfo serverObjInfo;

        private const string SELF_SO_ENTITY_ID = "mockSelfSO";

        private UnitTestTimeService fakeTimeService;

        /// <summary>
        /// Text log lines are written only when this is 1 or more.
        /// </summary>
        private int LogLevel;

        /// <summary>
        /// TryParse leaves this false when the variable is missing or not a valid boolean, which
        /// turns off every JSON file dump.
        /// </summary>
        private bool LogToFiles;

        private string LogFilesDir;

        /// <summary>
        /// Prefix on text log lines; it is incremented only at the end of a delivery that did not
        /// throw.
        /// </summary>
        private int messageOrderId;

        /// <summary>
        /// Serialized state after the last update, used both as the baseline for change checks and
        /// as the source of every fresh copy.
        /// </summary>
        private byte[] unchangedSOBytes;

        // Create an instance of the unit tester with the given log level.
        public static SOUnitTester<T> Create( int logLevel, string suffixOverride = null )
        {
            // Runs on every Create call, before the constructor calls Registry.GetInfo.
            Registry.Initialize( logger, null );
            return new SOUnitTester<T>( logLevel, suffixOverride );
        }

        public static SOUnitTester<T> Create( string suffixOverride = null )
        {
            // Takes the default log level from the user's debug settings.
            return SOUnitTester<T>.Create(
                (int)Settings.LORVIBEXSettings.userSettings.debugSettings.syncedentities_debug_level,
                suffixOverride
            );
        }

        private SOUnitTester( int logLevel, string suffixOverride )
        {
            fakeTimeService = new UnitTestTimeService();

            string suffix = suffixOverride ?? SELF_SO_ENTITY_ID;

            LogLevel = logLevel;
            // With UNITTEST_LOG_TO_FILES true and UNITTEST_LOG_DIRECTORY unset, the logState call
            // below throws ArgumentException, so construction fails.
            bool.TryParse( Environment.GetEnvironmentVariable( "UNITTEST_LOG_TO_FILES" ), out LogToFiles );
            LogFilesDir = Environment.GetEnvironmentVariable( "UNITTEST_LOG_DIRECTORY" );

            // Without an override, every tester uses the same fixed suffix.
            soid = new SOID<T>( (IdSuffix)suffix );
            serverObjInfo = Registry.GetInfo( soid );
            so = new T();
            currentUpdateOrder = 0;

            // Id is set before the first snapshot, so the baseline bytes already include the
            // identity.
            ServerObject.SetID( so, soid );
            unchangedSOBytes = ServerObject.Serialize( so, serverObjInfo );
            // When file logging is on, writes file "0 has state", since UpdateOrder is still 0.
            logState( so );
        }

        /// <summary>
        /// Delivers one message from the given source, returns the outcomes the object produced,
        /// and throws if the test changed the object, a hook changed state, or a handler that needs
        /// verification gives a different result on replay.
        /// </summary>
        private async Task<SentMessages> DeliverMessage( MessageDest messageSource, ServerObjectMessage message, float delay )
        {
            // A message may leave Source unset, but if it sets one it must match the source this
            // delivery uses.
            if ( message.Source != null && !messageSource.Equals( message.Source ) )
            {
                throw new MessageSourceOverrideException( message.GetType(), message.Source, messageSource );
            }
            // Detects changes the test made to the public so field since the last delivery.
            byte[] bytesBeforeHooks = ServerObject.Serialize( so, serverObjInfo );
            if ( !unchangedSOBytes.SequenceEqual( bytesBeforeHooks ) )
            {
                logUnexpectedState( so );
                throw new ServerObjectFieldAlteredException();
            }
            string messageSourceString = messageSource.ToString();
            // The client source is relabelled only for readable logs.
            if ( messageSourceString == LORVIBEX.Networking.NetworkConstants.SYNCER_OTHER )
            {
                messageSourceString = "Client";
            }
            log( so.GetType().FullName + " received reference " + message.GetType().FullName + " from " + messageSourceString );

            // We must decouple from the original message, we can't reference the same
            // message in both Send() and SendReference()!
            byte[] serializedMessage = ServerObjectMessage.SerializeToBytes( message );
            // The copy carries the delivery source and gets a full hop count, whatever the
            // caller's message held.
            ServerObjectMessage messageSendReference = ServerObjectMessage.DeserializeFromBytes( serializedMessage, messageSource );
            messageSendReference.remainingHops = ServerObject.DefaultMaxHops;
            // The fake clock moves before hooks run, so with delay 2.5 the hooks and update see a
            // time 2.5 seconds later.
            fakeTimeService.Wait( TimeSpan.FromSeconds( delay ) );

            // The pre-hook dump is written only when this message type has hooks.
            if ( serverObjInfo.messageHandlerInfo.HasHooks( messageSendReference.GetType() ) )
            {
                logMessage( messageSendReference );
            }

            // Hooks get the live object but may change only the message; the byte comparison below
            // rejects any change to the object.
            await Registry.RunMessageHooks( messageSendReference, so, logger, fakeTimeService );

            logHookedMessage( messageSendReference );

            // Compared with the same baseline as before the hooks, so any byte difference is
            // blamed on the hooks.
            byte[] bytesAfterHooks = ServerObject.Serialize( so, serverObjInfo );
            if ( !unchangedSOBytes.SequenceEqual( bytesAfterHooks ) )
            {
                logUnexpectedState( so );
                throw new HookAlteredStateException( so.GetType(), messageSendReference.GetType() );
            }

            // Keep track of the "next timestamp" for the actual update.  We haven't
            // done the actual update yet so we can't update the ServerObject member quite
            //  yet - we do that right after calling Update().
            ulong nextTime = currentUpdateOrder + 1;

            // Discards the object the hooks saw and works on a fresh copy from the snapshot.
            so = GetCurrentSO();

            // A private copy of the original so that our reference is not changed by the handler
            // If we don't have two copies we could accidentally alter the handler's version of SO
            // during our attempted update.
            T privateSoCopy = GetCurrentSO();

            // Perform the actual update.
            SOUpdateResult updateResult = await ServerObject.UpdateAsync( so, messageSendReference, logger );

            // The order is set after the handler runs, so it overrides anything the handler wrote;
            // for example, after two deliveries nextTime is 3.
            so.UpdateOrder = nextTime;
            logState( so );
            // The new baseline is taken before verification, so the replay below is compared with
            // the state the real update produced.
            unchangedSOBytes = ServerObject.Serialize( so, serverObjInfo );

            // The replay runs the same message on an independent copy, gives it the same order,
            // and needs byte-identical output.
            if ( serverObjInfo.messageHandlerInfo.NeedsVerification( messageSendReference.GetType() ) )
            {
                await ServerObject.UpdateAsync( privateSoCopy, messageSendReference, fakeLogger );

                // update the copy to the new order and then serialize it to see if they are the same
                privateSoCopy.UpdateOrder = nextTime;
                byte[] serializedSoCopy = ServerObject.Serialize( privateSoCopy, serverObjInfo );
                if ( !unchangedSOBytes.SequenceEqual( serializedSoCopy ) )
                {
                    logUnexpectedState( privateSoCopy );
                    throw new NonDeterministicHandlerException( so.GetType(), messageSendReference.GetType() );
                }
            }

            // Advanced only once verification has passed, so GetCurrentSO uses the new order on
            // the next delivery.
            currentUpdateOrder = nextTime;

            // An unsuccessful update is only logged, and its outcomes are still collected below.
            if ( !updateResult.Success )
            {
                log( so.GetType().FullName + " tried to send to the same client because of hook: " + messageSendReference.GetType().FullName + "." );
            }

            // Now see what the handler has to say to us.  In this test framework we
            // just take whatever it does and send it back as if all of those outcomes
            // had actually occurred.

            // Grab a copy of the current outcomes.
            var outcomes = ServerObject.GetOutcomes( so );
            // Each outcome is deserialized into a new message and stamped with this object's id as
            // its source.
            var sentMessages = new List<SentMessage>();

            foreach ( var outcome in outcomes )
            {
                var outcomeMessage = ServerObjectMessage.DeserializeFromBytes( outcome.value );
                outcomeMessage.Source = MessageDest.CreateFromSOID( so.Id );

                SentMessage sentMessage = new SentMessage()
                {
                    Message = outcomeMessage,
                    Target = outcome.target,
                    Delay = outcome.delaySeconds
                };
                sentMessages.Add( sentMessage );
                // The format arguments are in swapped order, so the target fills {2} and the
                // message type fills {1}.
                log( string.Format( "{0} sends to {2} because of hook {1}", so.GetType().FullName, outcomeMessage.GetType().FullName, outcome.target ) );
            }

            log( sentMessages );

            messageOrderId++;

            // Only a delivery that gets here increments messageOrderId.
            return new SentMessages( sentMessages );
        }

        /// <summary>
        /// Delivers as a client with no delay, after checking that the handler accepts client or
        /// client-session messages.
        /// </summary>
        public async Task<SentMessages> ClientSend( ServerObjectMessage msg )
        {
            var handlerInfo = serverObjInfo.GetMessageHandlerInfo( msg );

            // A null handler info means no handler exists for this type, which is rejected the
            // same way.
            if ( handlerInfo == null || ( !handlerInfo.FromClient && !handlerInfo.ClientSession ) )
            {
                throw new HandlerDoesNotAcceptClientMessagesException( so.GetType(), msg.GetType() );
            }

            return await DeliverMessage( MessageDest.CreateFromSyncerOther(), msg, 0 );
        }

        /// <summary>
        /// Skips the client check and delivers from the given object id, moving the fake clock by
        /// delay seconds first.
        /// </summary>
        public async Task<SentMessages> TrustedSend<SourceSO>( SOID<SourceSO> soid, ServerObjectMessage msg, float delay = 0 ) where SourceSO : ServerObject
        {
            return await DeliverMessage( MessageDest.CreateFromSOID( soid ), msg, delay );
        }

        public async Task<SentMessages> TrustedSend( SOID soid, ServerObjectMessage msg, float delay = 0 )
        {
            return await DeliverMessage( MessageDest.CreateFromSOID( soid ), msg, delay );
        }

        /// <summary>
        /// Moves only the fake clock; the time adds up with any delivery delays.
        /// </summary>
        public void Wait( int milliseconds )
        {
            fakeTimeService.Wait( milliseconds );
        }

        public void Wait( TimeSpan duration )
        {
            fakeTimeService.Wait(duration);
        }

        private void log( string msg )
        {
            if ( LogLevel >= 1 )
            {
                logger.Log( string.Format( "{0}: {1}", messageOrderId, msg ) );
            }
        }

        private void logMessage( ServerObjectMessage m )
        {
            log( string.Format( "{0} received message", so.UpdateOrder ), m );
        }

        private void logHookedMessage( ServerObjectMessage m )
        {
            log( string.Format( "{0} message after hooks", so.UpdateOrder ), m );
        }

        /// <summary>
        /// Round-trips through JSON to get an editable JToken of the message wrapped with its type
        /// name.
        /// </summary>
        private void log( string name, ServerObjectMessage message )
        {
            var receivedToken = JsonConvert.DeserializeObject( JsonConvert.SerializeObject( new ReceivedMessageSerialized()
            {
                MessageType = message.GetType().FullName,
                MessageContents = message,
            } ) ) as JToken;

            string source = message.Source.ToString();
            if ( source == LORVIBEX.Networking.NetworkConstants.SYNCER_OTHER )
            {
                source = "Client";
                // For client messages, the Source property is removed from the dump.
                receivedToken["MessageContents"]["Source"].Parent.Remove();
            }
            // Writes the source label into the dump's Message field.
            receivedToken["MessageContents"]["Message"] = source;

            log( name, receivedToken );
        }

        private void log( List<SentMessage> msgList )
        {
            var transformedList = new List<SentMessageSerialized>();

            foreach ( var sentMsg in msgList )
            {
                transformedList.Add( new SentMessageSerialized()
                {
                    MessageType = sentMsg.Message.GetType().FullName,
                    MessageContents = sentMsg.Message,
                    Target = sentMsg.Target.ToString(),
                    Delay = sentMsg.Delay,
                } );
            }

            var transformedListToken = JsonConvert.DeserializeObject( JsonConvert.SerializeObject( transformedList ) ) as JToken;

            if ( msgList.Count > 0 )
            {
                // Extracting the message from the main serverobject message.
                foreach ( var transformedMessage in transformedListToken.Children() )
                {
                    // The null-conditional skips entries whose contents have no Message field.
                    transformedMessage["MessageContents"]["Message"]?.Parent.Remove();
                }
            }

            // The file name uses the live object's order, for example "3 log sent messages".
            log( string.Format( "{0} log sent messages", so.UpdateOrder ), transformedListToken );
        }

        private void logState( ServerObject serverObject )
        {
            // The name uses so.UpdateOrder even when the object passed in is the verification
            // copy.
            log( string.Format( "{0} has state", so.UpdateOrder ), serverObject );
        }

        private void logUnexpectedState( ServerObject serverObject )
        {
            log( string.Format( "{0} has unexpected state", so.UpdateOrder ), serverObject );
        }

        /// <summary>
        /// JSON dumps are written only when LogToFiles is set.
        /// </summary>
        private void log( string name, object o )
        {
            if ( LogToFiles )
            {
                var s = JsonConvert.SerializeObject( o );
                log( name, s );
            }
        }


        /// <summary>
        /// Writes the given text to a file with the given name in LogFilesDir, creating the directory if needed.
        /// </summary>
        /// <param name="name"> Name of SO and Unit Test </param>
        /// <param name="s"> The Message to log into the file</param>
        private void log( string name, string s )
        {
            // Throws rather than writing to a relative path when no directory was configured.
            if ( string.IsNullOrWhiteSpace( LogFilesDir ) )
            {
                throw new ArgumentException( "LogFilesDir has not been set" );
            }
            if ( !System.IO.Directory.Exists( LogFilesDir ) )
            {
                System.IO.Directory.CreateDirectory( LogFilesDir );
            }

            // The log name is the file name and WriteAllText overwrites, so a second dump with the
            // same name at the same order replaces the first.
            System.IO.File.WriteAllText(System.IO.Path.Combine(LogFilesDir, name), s);
        }

        /// <summary>
        /// Each call builds an independent object from the snapshot and reapplies the current order
        /// and id.
        /// </summary>
        private T GetCurrentSO()
        {
            var tempSO = ServerObject.Deserialize( unchangedSOBytes, serverObjInfo, logger );
            tempSO.UpdateOrder = currentUpdateOrder;
            ServerObject.SetID( tempSO, soid );

            return (T)tempSO;
        }
    }

    /// <summary>
    /// Log shape for one outgoing message, with the target turned into a string.
    /// </summary>
    public class SentMessageSerialized
    {
        public string MessageType;
        public ServerObjectMessage MessageContents;
        public string Target;
        public float Delay;
    }

    /// <summary>
    /// Log shape for an incoming message.
    /// </summary>
    public class ReceivedMessageSerialized
    {
        public string MessageType;
        public ServerObjectMessage MessageContents;
    }

    public class ServerObjectFieldAlteredException : Exception
    {
        public ServerObjectFieldAlteredException() : base("An expectation is not being met (the runtime might not have hooks running with all correct arguments?).")
        {
        }
    }

    /// <summary>
    /// Built by message assertions, with three forms depending on how much the caller learned about
    /// the mismatch.
    /// </summary>
    public class SentMessagesException : Exception
    {
        public SentMessagesException( Type expectedSoMsgType, SOID expectedSoid ) : base( generateMessage( expectedSoMsgType, expectedSoid ) )
        {

        }

        public SentMessagesException( Type expectedSoMsgType, SentMessage[] allMessages ) : base( generateMessage( expectedSoMsgType, allMessages ) )
        {

        }

        public SentMessagesException( Type expectedSoMsgType, SOID expectedSoid,
            SentMessage<ServerObjectMessage>[] correctType,
            SentMessage<ServerObjectMessage>[] correctDest,
            SentMessage[] allMessages ) : base( generateMessage( expectedSoMsgType, expectedSoid, correctType, correctDest, allMessages ) )
        {

        }

        private static string generateMessage( Type expectedMessageType, SOID expectedSoid ) { return $"No messages of type {expectedMessageType.FullName} found for {expectedSoid}."; }
        /// <summary>
        /// Lists the distinct types that were sent, so sends of A, B and A give "A,B".
        /// </summary>
        private static string generateMessage( Type expectedMessageType, SentMessage[] allMessages )
        {
            if ( allMessages.Length == 0 )
            {
                return "No messages found for " + expectedMessageType.FullName;
            }

            HashSet<string> seenTypes = new HashSet<string>();
            foreach ( var msg in allMessages )
            {
                if ( !seenTypes.Contains( msg.Message.GetType().FullName ) )
                    seenTypes.Add( msg.Message.GetType().FullName );
            }

            string messagesStr = string.Join( ",", seenTypes );
            return "Messages of type" + expectedMessageType.FullName + " were not found.Sent messages were:" + messagesStr;
        }

        /// <summary>
        /// Picks the text by which filtered arrays are empty: neither matched, both matched but
        /// never on the same message, only the type matched, or only the destination matched.
        /// </summary>
        private static string generateMessage( Type expectedMessageType, SOID expectedSoid,
            SentMessage<ServerObjectMessage>[] correctType,
    SentMessage<ServerObjectMessage>[] correctDest,
    SentMessage[] allMessages )
        {
            if ( correctType.Length == 0 && correctDest.Length == 0 )
            {
                return $@"soType {expectedMessageType.FullName} expectedSoid {expectedSoid} does not exist in unittest framework. (Did you forget to call Wait()? Did you forget to add hook to your SO?).
If this is not the problem,
This could also mean that a message that was previously verified and working may be receiving different parameters than expected.
Check the log file for entries messages that happen after {expectedMessageType.FullName} received message of type {expectedMessageType.FullName} to see if this is happening";
            }
            else if ( correctType.Length != 0 && correctDest.Length != 0 )
            {
                // Lists every sent message as type->target, not only the near matches.
                List<string> wrongDestinations = new List<string>();
                foreach ( var msg in allMessages )
                {
                    wrongDestinations.Add( $"{msg.Message.GetType().FullName}->{msg.Target}" );
                }
                string wrongDestinationsStr = string.Join( ",", wrongDestinations );

                return $"Message of type {expectedMessageType.FullName}, expectedSoid {expectedSoid} has messages with correct type and correct destination but they did not match on same SentMessage." +
$"We saw these combinations: {wrongDestinationsStr}. Somewhere a SO handles this message incorrectly adding a different target for the same SO.";
            }
            else if ( correctType.Length != 0 )
            {
                // Collects the distinct targets that messages of the right type went to.
                HashSet<string> uniqueDestinations = new HashSet<string>();
                foreach ( var msg in correctType )
                {
                    if ( !uniqueDestinations.Contains( msg.Target.ToString() ) )
                        uniqueDestinations.Add( msg.Target.ToString() );
                }

                string destinationsStr = string.Join( ",", uniqueDestinations );
                return $@"Expected to see message {expectedMessageType.FullName} sent to {expectedSoid}, but the message was instead sent to {destinationsStr}
Somewhere a SO is handling this message incorrectly changing the target.";
            }
            else
            {
                // Collects the distinct types that reached the expected destination.
                HashSet<string> uniqueMessageTypes = new HashSet<string>();
                foreach ( var msg in correctDest )
                {
                    if ( !uniqueMessageTypes.Contains( msg.Message.GetType().FullName ) )
                        uniqueMessageTypes.Add( msg.Message.GetType().FullName );
                }

                string seenTypesStr = string.Join( ",", uniqueMessageTypes );
                return $@"soType {expectedMessageType.FullName}expectedSoid {expectedSoid} was sent to the correct place, but with the incorrect message. {seenTypesStr} arrived, instead.
Somewhere a SO is handling this message incorrectly changing the message type";
            }
        }
    }

    /// <summary>
    /// Thrown by DeliverMessage when a message's preset Source differs from the source of the
    /// delivery.
    /// </summary>
    public class MessageSourceOverrideException : Exception
    {
        public MessageSourceOverrideException( Type msgType, MessageDest msgSource, MessageDest testerSource ) : base( $"Message {msgType.Name} explicitly set its Source field when sent by MessageDest {msgSource}. It should be sent by MessageDest {testerSource} instead.\nIf you want to bypass this and use {msgSource},  you can call tester.UnitTestOnly_TrustedSend({msgType.Name}) instead or have {msgType.Name} not set its Source field at all" )
        {
        }
    }
}
