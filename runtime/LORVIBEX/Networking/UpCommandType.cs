/*
 * Numbers upstream command kinds as byte values 0 to 7 in declaration order.
 */
namespace LORVIBEX.Networking
{
    public enum UpCommandType : byte
    {
        Version,
        Update,
        Fast_Update,
        Session_Update,
        Bind,
        Unsubscribe_route_key,
        Auth,
        Server_exception_type
    }
}
