namespace LORVIBEXEditor.Analytics
{
    using System.Collections.Generic;
    using System.Net.Http;

    /// <summary>
    /// Class to handle sending http requests to Google Analytics. 
    /// </summary>
    public class GAHelper
    {
        /// <summary>
        /// Url of google analytics data sources.
        /// </summary>
        public const string HOST = "http://www.google-analytics.com/collect";

        /// <summary>
        /// The tracking Id for the tools on google analytics.
        /// </summary>
        public const string TID = "UA-XXXXXXXXX-X";

        // Checks if tool is allowed to collect data for analytics
        private static bool collectionEnabled;

        // https://developers.google.com/analytics/devguides/collection/protocol/v1/reference#top_level
        // https://developers.google.com/analytics/devguides/collection/protocol/v1/devguide
        private static async void SendRequest(string eventType, string uid, Dictionary<string, string> parameters)
        {
            // Nothing is sent unless collectionEnabled is set.
            if (collectionEnabled)
            {
                // The protocol fields overwrite any caller keys with the same names. Because the
                // caller's dictionary is changed in place, it must not be reused.
                parameters["v"] = "1";
                parameters["t"] = eventType;
                parameters["tid"] = TID;
                parameters["cid"] = uid;

                var destinationUri = new System.Uri(HOST);
                var content = new FormUrlEncodedContent(parameters);

                // async void: exceptions from PostAsync are not observable by callers, and the
                // response is never checked. A new HttpClient is created for each event.
                using (HttpClient client = new HttpClient())
                {
                    await client.PostAsync(destinationUri, content);
                }
            }
        }

        /// <summary>
        /// Sends an event tracking information to Google Analytics.
        /// </summary>
        /// <param name="uid">Unique id to designate the current user.</param>
        /// <param name="category">Name of the category the event happened.</param>
        /// <param name="action">Action the user has taken.</param>
        /// <param name="label">Data for the action that the user has taken. Ex: Install or delete a package.</param>
        /// <param name="value">Associated value with the action.</param>
        public static void SendEvent(string uid, string category, string action, string label = "", int value = 0)
        {
            var parameters = new Dictionary<string, string>
            {
                { "ec", category },
                { "ea", action },
            };

            // Optional fields are left out when they hold their defaults, so an explicit value of
            // 0 or an empty label can't be sent.
            if (label != "")
            {
                parameters.Add("el", label);
            }

            if (value != 0)
            {
                parameters.Add("ev", value.ToString());
            }

            // This call does not wait for the request; it returns before the request completes.
            SendRequest("event", uid, parameters);
        }

        /// Description: A description of the exception. Warning: For privacy reasons, care should be taken to never send Personally Identifying Information (PII) as part of the exception description.
        /// https://developers.google.com/analytics/devguides/collection/protocol/v1/reference

        /// <summary>
        /// Sends an exception tracking to Google Analytics.
        /// </summary>
        /// <param name="uid">Unique id to designate the current user.</param>
        /// <param name="description">Description of the exception. Ex:Failed to install the package.</param>
        public static void SendException(string uid, string description)
        {
            // The description is sent as given, so callers must keep personal data out of it.
            var parameters = new Dictionary<string, string>
            {
                { "exd", description }
            };

            SendRequest("exception", uid, parameters);
        }
    }
}
