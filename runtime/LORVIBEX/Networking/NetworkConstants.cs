/*
 * Names the reserved message-source strings and classifies a source: both syncer values count as
 * client sources, only SYNCER_SELF counts as self, and all four values are reserved.
 */
namespace LORVIBEX.Networking
{
	public class NetworkConstants {
		/// <summary>
		/// The trailing space is part of the value, so a source without it does not match.
		/// </summary>
		public const string SYNCER_OTHER = "SYNCER_OTHER ";
		public const string SYNCER_SELF = "SYNCER_SELF";
		public const string STARTUP  = "STARTUP";
		public const string REST_SOURCE = "REST";

		public static bool IsReserved(string source)
		{			
			return source == SYNCER_OTHER || source == SYNCER_SELF || source == STARTUP || source == REST_SOURCE;
		}
		public static bool IsClient(string source)
		{	
			return source == SYNCER_OTHER || source == SYNCER_SELF;
		}
		
		public static bool IsSelf(string source)
		{	
			return source == SYNCER_SELF;
		}
	}
}
