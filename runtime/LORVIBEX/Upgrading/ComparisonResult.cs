/*
 * Three outcomes of a comparison, equal, mismatch or new, valued 0 to 2.
 */
namespace LORVIBEX.Upgrading
{
    public enum ComparisonResult
    {
        EQUAL,
        MISMATCH,
        NEW
    }
}
