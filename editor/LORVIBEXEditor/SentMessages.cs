using System;
using System.Collections.Generic;
using System.Linq;
using LORVIBEX.ServerObjects;

namespace LORVIBEXEditor
{
    public class SentMessage
    {
        public ServerObjectMessage Message;
        public MessageDest Target;
        public float Delay;
    }
    public class SentMessage<T> where T : ServerObjectMessage
    {
        public T Message;
        public MessageDest Target;
        public float Delay;
    }

	/// <summary>
	/// Wraps the list without copying it, so messages added to it later still show up in queries.
	/// </summary>
	public class SentMessages
    {
        public int Count => _sentMessages.Count;
        private List<SentMessage> _sentMessages;

        public SentMessages(List<SentMessage> sentMessages)
        {
            _sentMessages = sentMessages;
        }

        #region Message query
        /// <summary>
        /// Does an assert operation on the unit test execution.
        /// Checks that a message of type T was sent by the client under test
        /// to the intended SOID. Throws a SentMessagesException otherwise.
        /// </summary>
        /// <typeparam name="T">Type of the message to be asserted</typeparam>
        /// <param name="dest">SOID of the server object that is to receive the message</param>
        public void AssertMessageWasSent<T>(SOID dest) where T : ServerObjectMessage
        {
            // Passes as soon as at least one matching message exists; duplicates are not an error.
            if (GetSentMessages<T>(dest).Length == 0)
            {
                // With nothing sent at all, the exception carries only the expected type and
                // destination.
                if (_sentMessages.Count == 0)
                {
                    throw new SentMessagesException(typeof(T), dest);
                }
                // Otherwise it gets the messages of type T and those sent to dest, so a wrong type or
                // wrong target can be told apart.
                SentMessage<ServerObjectMessage>[] messages = GetSentMessages<ServerObjectMessage>().Where(m => m.Message is T).ToArray();
                SentMessage<ServerObjectMessage>[] messagesToTarget = GetSentMessagesTo(dest);
                throw new SentMessagesException(typeof(T), dest, messages, messagesToTarget, _sentMessages.ToArray());
            }
        }

        /// <summary>
        /// Does an assert operation on the test execution.
        /// Checks that a message of type T was sent by the client under test.
        /// Throws a SentMessagesException otherwise.
        /// </summary>
        /// <typeparam name="T">Type of the message to be asserted</typeparam>
        public void AssertMessageWasSent<T>() where T : ServerObjectMessage
        {
            if (GetSentMessages<T>().Length == 0)
            {
                throw new SentMessagesException(typeof(T),_sentMessages.ToArray());
            }
        }

        /// <summary>
        /// Gets the message of type T sent by the client under test,
        /// or null unless exactly one such message was sent.
        /// </summary>
        /// <typeparam name="T">Type of the message to be take from the list</typeparam>
        /// <returns></returns>
        public SentMessage<T> GetSentMessage<T>() where T : ServerObjectMessage
        {
            var sentMessages = GetSentMessages<T>();
            // Returns null for zero matches and also for two or more, so a null result does not
            // mean nothing was sent.
            return sentMessages.Length == 1 ? sentMessages.First() : null;
        }

        /// <summary>
        /// Gets the message of type T sent by the client under test to a SOID,
        /// or null unless exactly one such message was sent.
        /// </summary>
        /// <typeparam name="T">Type of the message to be take from the list</typeparam>
        /// <param name="dest">SOID of the message recepient</param>
        /// <returns></returns>
        public SentMessage<T> GetSentMessage<T>(SOID dest) where T : ServerObjectMessage
        {
            var sentMessages = GetSentMessages<T>(dest);
            // Same rule as above: null unless exactly one message of type T went to dest.
            return sentMessages.Length == 1 ? sentMessages.First() : null;
        }

        /// <summary>
        /// Gets a list with a copy of all the messages of type T sent by the client under test.
        /// </summary>
        /// <typeparam name="T">Type of the message to be take from the list</typeparam>
        /// <returns>Array with copies of all the messages sent by the client under test </returns>
        public SentMessage<T>[] GetSentMessages<T>() where T : ServerObjectMessage
        {
            // The "is T" test also matches subclasses of T, so asking for ServerObjectMessage
            // returns every message.
            var list = _sentMessages.FindAll(p => p.Message is T);
            var ret = new SentMessage<T>[list.Count];
            for (var i = 0; i < list.Count; i++)
            {
                // Copies are new wrapper objects, but Message and Target still refer to the same
                // objects held in the list.
                ret[i] = new SentMessage<T>()
                {
                    Message = (T)list[i].Message,
                    Target = list[i].Target,
                    Delay = list[i].Delay,
                };
            }
            return ret;
        }

        /// <summary>
        /// Gets a list with a copy of all the messages of type T sent by the client under
        /// test to a SOID.
        /// </summary>
        /// <typeparam name="T">Type of the message to be take from the list</typeparam>
        /// <param name="dest">SOID of the recepient</param>
        /// <returns>Array with copies of all the messages sent by the client under test </returns>
        public SentMessage<T>[] GetSentMessages<T>(SOID dest) where T : ServerObjectMessage
        {
            // The target is compared after GetSOID(), so any MessageDest resolving to dest
            // matches, whatever its kind.
            var list = _sentMessages.FindAll(p => p.Target.GetSOID().Equals(dest) && p.Message is T);
            var ret = new SentMessage<T>[list.Count];
            for (var i = 0; i < list.Count; i++)
            {
                ret[i] = new SentMessage<T>()
                {
                    Message = (T)list[i].Message,
                    Target = list[i].Target,
                    Delay = list[i].Delay,
                };
            }
            return ret;
        }
        /// <summary>
        /// Gets a list with a copy of all the messages sent by the client to a SOID.
        /// </summary>
        /// <param name="dest">SOID of the recepient</param>
        /// <returns> Array with copies of all the messages sent by the client until current time </returns>
        public SentMessage<ServerObjectMessage>[] GetSentMessagesTo(SOID dest)
        {
            // Ignores message type; order follows the order in which messages were recorded.
            var list = _sentMessages.FindAll(p=> p.Target.GetSOID().Equals(dest));
            var ret = new SentMessage<ServerObjectMessage>[list.Count];
            for (var i = 0; i < list.Count; i++)
            {
                ret[i] = new SentMessage<ServerObjectMessage>()
                {
                    Message = list[i].Message,
                    Target = list[i].Target,
                    Delay = list[i].Delay,
                };
            }

            return ret;
        }
        #endregion
    }
}
