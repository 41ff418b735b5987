using System;
namespace App.Caching
{
    /// <summary>
    /// Span. A struct which defines a region in a string.
    /// </summary>
    internal readonly struct TextSpan: IEquatable<TextSpan>
    {
        /// <summary>
        /// Start is inclusive and End is exclusive. For example, ("a.bc.d", 2, 4) reads "bc".
        /// </summary>
        private readonly int m_Start;
        private readonly int m_End;
        private readonly string m_Text;

        /// <summary>
        /// Gets the beginning index of the string.
        /// </summary>
        /// <returns>The beginning index.</returns>
        public int GetStart()
        {
            return this.m_Start;
        }

        /// <summary>
        /// Gets the last index of the string.
        /// </summary>
        /// <returns>The last index.</returns>
        public int GetEnd()
        {
            return this.m_End;
        }

        /// <summary>
        /// Retrieves the underlying string.
        /// </summary>
        /// <returns>The string.</returns>
        public string GetText()
        {
            return this.m_Text;
        }

        internal string fullString { get { return this.m_Text; } }
        internal int startCursor { get { return this.m_Start; } }
        internal int endCursor { get { return this.m_End; } }

        /// <summary>
        /// Attaches a string to our struct using the indices provided.
        /// </summary>
        /// <param name="text">The string.</param>
        /// <param name="start">The starting index.</param>
        /// <param name="end">The ending index.</param>
        public TextSpan(string text, int start, int end)
        {
            // Nothing is checked here. A null text, or indices outside the text or with End below
            // Start, cause an exception later in ToString, Equals or GetHashCode.
            this.m_Text = text;
            this.m_Start = start;
            this.m_End = end;
        }

        /// <summary>
        /// Turns the Span structure into a string.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            string source = this.GetText();
            int startIndex = this.GetStart();
            return source.Substring(startIndex, this.GetEnd() - startIndex);
        }

        /// <summary>
        /// Compares to see if the object is equal.
        /// </summary>
        /// <param name="obj">The object compare.</param>
        /// <returns>True if the object is equal, false otherwise.</returns>
        public override bool Equals(object obj)
        {
            if (obj is TextSpan)
            {
                return Equals((TextSpan)obj);
            }
            return false;
        }

        /// <summary>
        /// Defines an equality test between us and the other Span.
        /// </summary>
        /// <param name="other">The other item to test.</param>
        /// <returns>True if they are the same, false otherwise.</returns>
        public bool Equals(TextSpan other)
        {
            // Equality compares characters ordinally and case-sensitively, not the text reference
            // or the indices. Spans over different strings with the same characters are equal.
            if (this.GetEnd() - this.GetStart() != other.GetEnd() - other.GetStart())
            {
                return false;
            }
            for (int i = 0; i < this.GetEnd() - this.GetStart(); i++)
            {
                if (this.GetText()[this.GetStart() + i] != other.GetText()[other.GetStart() + i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Generates a 32 bit hash based on the characters in the span.
        /// </summary>
        /// <returns>The 32 bit hash.</returns>
        public override int GetHashCode()
        {
            // Chosen as a special number for 32 bit hashing 
            int hash = 17;
            // The hash depends only on the characters, so it agrees with Equals. For example, "ab"
            // gives (17*31+97)*31+98 = 19442, and an empty span gives 17. Overflow wraps in an
            // unchecked context.
            for (int i = this.GetStart(); i < this.GetEnd(); i++)
            {
                hash = hash * 31 + this.GetText()[i];
            }
            return hash;
        }

        /// <summary>
        /// Tests equality between one span and another.
        /// </summary>
        /// <param name="left">The first Span.</param>
        /// <param name="right">The second Span.</param>
        /// <returns>True if they are the same, false otherwise.</returns>
        public static bool operator==(TextSpan left, TextSpan right)
        {
            // A struct is never null, so this always compares characters.
            return left.Equals(right);
        }

        /// <summary>
        /// Tests inequality between one span and another.
        /// </summary>
        /// <param name="left">The first Span.</param>
        /// <param name="right">The second Span.</param>
        /// <returns>False if they are the same, true otherwise.</returns>
        public static bool operator!=(TextSpan left, TextSpan right)
        {
            return !(left == right);
        }
    }
}
