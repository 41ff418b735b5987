/*
 * Lists three exception kinds by name, as plain enum members.
 */
namespace LORVIBEX.Networking
{
    public enum AllowedExceptions
    {
        ArgumentException,
        NullReferenceException,
        ArgumentNullException
    }
}
