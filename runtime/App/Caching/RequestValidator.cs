/*
 * Checks an incoming REST request for its content type, body size and id header, then looks up the
 * parsed id in the registry. Each failed check returns early through ErrorResponse, which gives a
 * result marked Handled, carrying the status code and a JSON error body. A request that passes
 * gets an unhandled result holding the parsed id.
 */
using System;
using System.Collections.Generic;
using LORVIBEX;
using LORVIBEX.ServerObjects;
using LORVIBEX.Networking;
using System.Linq;
using Newtonsoft.Json;
using App.Text;

namespace App.Caching
{
	// Don't double-catch exceptions, handle http status codes here
	internal class ErrorBody
	{
		public int StatusCode;
		public string Message;
	}

	class HandlerResult
	{
		public RESTResponseMessage Response = new RESTResponseMessage();
		public bool Handled = false;
		public SOID ObjectId;
	}


	internal class RequestValidator
	{
		/// <summary>
		/// A body of Length 65536 passes, while 65537 is refused with 413.
		/// </summary>
		static long MaximumContentSize = 65536L;

		// Common error handling
		internal static HandlerResult ErrorResponse(System.Net.HttpStatusCode httpStatusCode)
		{
			HandlerResult response = new HandlerResult();
			int val = (int)httpStatusCode;

			response.Handled = true;
			response.Response.httpStatusCode = httpStatusCode;
			// The body pairs the number with the enum name, for example 404 with "NotFound".
			ErrorBody httpError = new ErrorBody() { StatusCode = val, Message = httpStatusCode.ToString() };
			string body = JsonConvert.SerializeObject(httpError);
			response.Response.Body = body;
			return response;
		}

		internal static HandlerResult Validate(RESTRequestMessage request)
		{

			// The request gets 415 when its content type contains neither string-table value.
			if (!request.ContentType.Contains(StringTable.GetString208()) && !request.ContentType.Contains(StringTable.GetString209()))
			{
				return ErrorResponse(System.Net.HttpStatusCode.UnsupportedMediaType);
			}

			if (request.Body != null && request.Body.Length > MaximumContentSize)
			{
				return ErrorResponse(System.Net.HttpStatusCode.RequestEntityTooLarge);
			}

			List<string> idHeader;

			if (!request.Headers.TryGetValue(StringTable.GetString210(), out idHeader))
			{
				return ErrorResponse(System.Net.HttpStatusCode.BadRequest);
			}

			// Only the header's first value is read, and a missing or empty value gives 400.
			string idStr = idHeader.FirstOrDefault();
			if (string.IsNullOrEmpty(idStr))
			{
				return ErrorResponse(System.Net.HttpStatusCode.BadRequest);
			}
			var soid = SOID.Parse(idStr);

			try
			{
				// Any exception from the lookup becomes 404, and a syncable object gets 500 with a
				// logged warning.
				var info = Registry.GetInfo(soid);
				if (info.isSyncable)
				{
					Platform.Instance.logger.Warning(string.Format(StringTable.GetString211(), soid));
					return ErrorResponse(System.Net.HttpStatusCode.InternalServerError);
				}
			}
			catch (Exception)
			{
				return ErrorResponse(System.Net.HttpStatusCode.NotFound);
			}

			// Handled stays false, so the caller goes on to process ObjectId.
			return new HandlerResult() { ObjectId = soid };

		}
	}

}
