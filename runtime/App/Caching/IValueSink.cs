namespace App.Caching
{
    /// <summary>
    /// Accept should only be called after CanAccept returns true for the same value.
    /// </summary>
    internal interface IValueSink
    {
        void Accept(object value);

        bool CanAccept(object value);
    }
}
