namespace App.Caching
{
    /// <summary>
    /// Watches a value for its observers; HasNoObservers turns true once the last one is removed.
    /// </summary>
    internal interface IValueBinding
    {
        bool HasNoObservers { get; }

        void Assign(object value);

        void Register(IRecordEditor observer);

        bool HasObserver(object callback);

        void Remove(object value);

        object Current();
    }
}
