namespace App.Caching
{
    /// <summary>
    /// Accept passes an object to the callback; Matches tells whether the sink holds the given
    /// callback.
    /// </summary>
    internal interface IValueSink
    {
        void Accept(object value);

        bool Matches(object value);
    }
}
