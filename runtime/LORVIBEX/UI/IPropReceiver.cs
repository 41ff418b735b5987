/*
 * Declares a single read-write Props property named props for implementers.
 */
namespace LORVIBEX.UI
{
    public interface IPropReceiver
    {
        Props props { get; set; }
    }
}
