/*
 * Keeps an in-memory log of server object messages for the editor and renders it as text. Add
 * records the sender id, trace id, target, raw message bytes, the time from the injected time
 * service and the sender's ToString. It does so only when running in the editor with trace
 * recording enabled. GetDispatcherTraceString turns the entries into one line each, numbered by
 * insertion order, and shows registered display names in place of object ids where one exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LORVIBEX;
using LORVIBEX.ServerObjects;

namespace App.Caching
{    
    internal class TraceEntry
    {
        /// <summary>
        /// Null when the message had no sender.
        /// </summary>
        public SOID Sender;
        public ulong TraceId;
        public DateTime Timestamp;
        public MessageDest Target;
        /// <summary>
        /// Kept serialized; decoded only when the trace text is built.
        /// </summary>
        public byte[] Message;
        public string Handler;
    }

    internal class ServerObjectTracer
    {
        private ITimeService timeService;
        private List<TraceEntry> Entries = new List<TraceEntry>();
        /// <summary>
        /// Display names keyed by object id; setting a name again for the same id replaces it, and
        /// ids without a name fall back to ReadableID.
        /// </summary>
        private Dictionary<SOID, string> LivingObjectsIdsStringForTracing = new Dictionary<SOID, string>();

        public ServerObjectTracer(ITimeService timeService)
        {
            this.timeService = timeService;
        }

        public void SetSimLivingObjectIdsStringForTrace(SOID soid, string idString)
        {
            LivingObjectsIdsStringForTracing[soid] = idString;
        }

        private string MessageDestToString(MessageDest target)
        {
            // SOID targets use the display-name lookup; any other target uses its own ToString.
            if (target.IsSoid)
            {
                return GetObjectIdStringForTracing(target.GetSOID());
            }
            else
            {
                return target.ToString();
            }
        }

        string GetObjectIdStringForTracing(SOID soid)
        {
            if (LivingObjectsIdsStringForTracing.ContainsKey(soid))
            {
                return LivingObjectsIdsStringForTracing[soid];
            }
            else
            {
                return soid.ReadableID;
            }
        }

        StringBuilder GetDispatcherTraceText()
        {
            StringBuilder text = new StringBuilder();
            var line = "Tick: SOID Message ReceiverId Id Timestamp Handler";
            text.AppendLine(line);
            for (int i = 0; i < Entries.Count; i++)
            {
                var entry = Entries[i];
                string receiver = MessageDestToString(entry.Target);
                string sender = entry.Sender != null ? GetObjectIdStringForTracing(entry.Sender) : "None";
                string msg;
                if (entry.Message == null || entry.Message.Length == 0)
                {
                    msg = "None";
                }
                else
                {
                    // Deserialization happens here at render time, not in Add.
                    msg = ServerObjectMessage.DeserializeFromBytes(entry.Message).ToString();
                }
                var timeDMY = entry.Timestamp.ToString("dd-MM-yyyy HH:mm:ss.fffffff");
                // Drops the last 4 digits of the 7-digit fraction, keeping milliseconds. For
                // example, ".1234567" becomes ".123".
                var time = timeDMY.Substring(0, timeDMY.Length - 4);
                // The columns follow the header line.
                line = String.Format("{0}: {1} {5} {2} {3} \"{4}\" {6}",i, 
                    sender, receiver, entry.TraceId, time, msg, entry.Handler);
                text.AppendLine(line);
            }
            return text;
        }

        public string GetDispatcherTraceString()
        {
            return GetDispatcherTraceText().ToString();
        }

        public void Add(ServerObject sender, ulong traceId, MessageDest target, byte[] serializedMessage)
        {
            // Checked on every call, so turning RecordTraces off stops new entries without
            // clearing those already kept.
            if (!Platform.Instance.isEditor || !Platform.Instance.RecordTraces)
                return;

            Entries.Add(new TraceEntry()
            {
                Sender = sender?.Id,
                TraceId = traceId,
                Message = serializedMessage,
                Target = target,
                Timestamp = timeService.Now,
                Handler = sender != null ? sender.ToString() : null,
            });
        }
    }
}
