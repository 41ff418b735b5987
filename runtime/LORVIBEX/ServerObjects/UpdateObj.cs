namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Updates sort by order alone, so a sorted list follows the server order.
    /// </summary>
    public class UpdateObj : System.IComparable
    {
        public byte[] value;
        public MessageDest source;
        // Used to guarantee server give order
        public ulong order;

        // Used by User when sending update
        public bool success;
        public string message;

        public int CompareTo(object obj)
        {
            UpdateObj o = obj as UpdateObj;
            // Equal order values compare as 0, so their relative order after sorting is not fixed.
            return order.CompareTo(o.order);
        }

        public override string ToString()
        {
            return $"{value}:{source}:{order}";
        }
    }
}
