/*
 * Wraps a path string so it can be serialized as a field and still be passed wherever a string is
 * expected. Implicit conversions go both ways and turn null into null, and equality compares the
 * wrapped string against either another DataPath or a plain string.
 */
namespace LORVIBEX.UI
{
    [System.Serializable]
    public class DataPath
    {
        public string pathString;

        public DataPath()
        {
        }
        
        public DataPath(string _queryString)
        {
            pathString = _queryString;
        }

        public static implicit operator string(DataPath q)
        {
            // The cast compares references directly instead of going through the overloaded ==
            // operator below.
            if ((object)q == null)
            {
                return null;
            }
            return q.pathString;
        }
        
        public static implicit operator DataPath(string s)
        {
            if (s == null)
            {
                return null;
            }
            return new DataPath(s);
        }

        public override string ToString()
        {
            return pathString;
        }

        public override int GetHashCode()
        {
            return pathString == null ? 0 : pathString.GetHashCode();
        }

        #pragma warning disable
        public override bool Equals(object obj)
        {
            var s = obj as string;
            var q = obj as DataPath;
            // A null argument or an object of any other type is never equal, even when pathString
            // is null.
            if (s == null && q == null)
            {
                return false;
            }

            if (q != null)
            {
                return q.pathString == pathString;
            }

            return s == pathString;
        }

        public static bool operator ==(DataPath lhs, DataPath rhs) => Equals(lhs, rhs);

        public static bool operator !=(DataPath lhs, DataPath rhs) => !Equals(lhs, rhs);

        /// <summary>
        /// Handles a null left side itself, since calling Equals on it would throw; two nulls are
        /// equal.
        /// </summary>
        private static bool Equals(DataPath lhs, DataPath rhs)
        {
            if ((object)lhs == null)
            {
                if ((object)rhs == null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return lhs.Equals((object)rhs);
            }
        }
    }
}
