namespace App.Caching
{
    /// <summary>
    /// Value holder for a binding; IsReady should be true before Current is read.
    /// </summary>
    internal interface IValueBinding
    {
        bool IsReady { get; }

        void Assign(object value);

        void Register(IRecordEditor editor);

        bool Verify(object value);

        void Remove(object value);

        object Current();
    }
}
