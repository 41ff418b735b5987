/*
 * Declares an observer notified of a record field's old and new values.
 */
namespace App.Caching
{
    internal interface IRecordEditor
    {
        void UpdateField(object record, string field, object oldValue, object newValue);

        bool Matches(object callback);
    }
}
