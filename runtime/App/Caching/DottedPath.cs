/*
 * Treats a range of a string as a path of '.'-separated segments. Construction scans the range
 * once to count segments and to find the segment marked by a '^' before its dot or at the end of
 * the string. Segments are found on demand by rescanning for dots. Each one comes back as a
 * TextSpan over the same string, without its trailing dot or '^'. Remainder starts a new path just
 * after the marked segment.
 */
using System;
using PathSegment = App.Caching.TextSpan;

namespace App.Caching
{
    struct DottedPath
    {
        readonly static char dotChar   = '.';
        readonly static char escapeChar   = '^';

        /// <summary>
        /// The path covers the half-open range [startCursor, endCursor) of fullString.
        /// </summary>
        int startCursor;
        int endCursor;
        string fullString;
        int count;
        /// <summary>
        /// Stays -1 when no segment carries the '^' marker.
        /// </summary>
        int currentIndex;

        public int SegmentCount
        {
            get { return count; }
            private set { this.count = value; }
        }

        public int CurrentIndex
        {
            get { return currentIndex; }
            private set { this.currentIndex = value; }
        }

#pragma warning disable RECS0029
        public PathSegment Last
        {
            get { return this[SegmentCount - 1]; }
        }
#pragma warning restore RECS0029

        public DottedPath(string value) : this()
        {
            this.CurrentIndex = -1;
            fullString = value;

            this.startCursor = 0;
            this.endCursor = fullString.Length;

            this.SegmentCount = 0;

            this.Analyze();
        }

        public DottedPath(PathSegment segment) : this()
        {
            this.CurrentIndex = -1;
            fullString = segment.fullString;

            this.startCursor = segment.startCursor;
            this.endCursor = segment.endCursor;

            this.SegmentCount = 0;

            this.Analyze();
        }

        public DottedPath(string value, int startCursor, int endCursor) : this()
        {
            this.CurrentIndex = -1;
            fullString = value;

            this.startCursor = startCursor;
            this.endCursor = endCursor;

            this.SegmentCount = 0;

            this.Analyze();
        }

        /// <summary>
        /// Example: "a.b^.c" has dots at 1 and 4. The dot at 4 follows '^', so CurrentIndex becomes
        /// 1 (segment "b") and SegmentCount is 3.
        /// </summary>
        void Analyze()
        {
            int dotCount = 0;
            for (int i = startCursor; i < endCursor; i++)
            {
                if (fullString[i] == dotChar)
                {
                    if (i > 0 && fullString[i-1] == escapeChar)
                    {
                        this.CurrentIndex = dotCount;
                    }
                    dotCount++;
                }
            }

            // This checks the end of the whole string, not endCursor, and marks the last segment.
            if (fullString.Length > 0 && fullString[fullString.Length - 1] == escapeChar)
            {
                this.CurrentIndex = dotCount;
            }

            this.SegmentCount = dotCount + 1;

            // An empty range has no segments, although the dot count alone would give one.
            if (this.startCursor == this.endCursor)
            {
                this.SegmentCount = 0;
            }
        }

#pragma warning disable RECS0029
        public PathSegment this[int index]
        {
            get
            {
                return GetSegment(index);
            }
        }
#pragma warning restore RECS0029
    
        /// <summary>
        /// Example: for index 1 in "a.b^.c", the start skips one dot and lands at 2. The end finds
        /// the next dot and lands at 5. Dropping the '.' and the '^' leaves the span [2,3), "b".
        /// </summary>
        public PathSegment GetSegment(int index)
        {
            int startCursor = FindSegmentStart(this.startCursor, index);
            int endCursor = FindSegmentStart(startCursor + 1, 1);

            // With no further dot, the segment runs to the string's end and is then clipped to
            // this path's end.
            if (endCursor == -1)
            {
                endCursor = fullString.Length;
            }
            
            if (endCursor > this.endCursor)
            {
                endCursor = this.endCursor;
            }

            if (endCursor <= fullString.Length && endCursor > startCursor && fullString[endCursor - 1] == dotChar)
            {
                endCursor--;
            }

            if (endCursor <= fullString.Length && endCursor > startCursor && fullString[endCursor -1] == escapeChar)
            {
                endCursor--;
            }

            return new PathSegment(fullString, startCursor, endCursor);
        }

        /// <summary>
        /// Returns the position just after the segmentsToSkip-th dot from start. A skip count at or
        /// above SegmentCount gives endCursor, and running out of dots returns -1.
        /// </summary>
        int FindSegmentStart(int start, int segmentsToSkip)
        {
            if (segmentsToSkip >= this.SegmentCount)
            {
                return this.endCursor;
            }
            int startPos = start;
            for (int i = 0; i < segmentsToSkip; i++)
            {
                if (startPos >= this.endCursor)
                {
                    startPos = this.endCursor;
                    break;
                }
                startPos = fullString.IndexOf(dotChar, startPos);
                if (startPos == -1)
                {
                    break;
                }

                startPos++;
            }
            return startPos;
        }

#pragma warning disable RECS0029
        /// <summary>
        /// Example: "a.b^.c" has CurrentIndex 1, so two segments are skipped and the remainder is
        /// "c". With no marker (-1) the remainder is the whole path, and a marked last segment
        /// gives an empty path.
        /// </summary>
        public DottedPath Remainder()
        {
            var cutPoint = FindSegmentStart(this.startCursor, this.CurrentIndex + 1);
            return new DottedPath(fullString, cutPoint, this.endCursor);
        }
#pragma warning restore RECS0029

        /// <summary>
        /// The text includes every dot and '^' inside the range.
        /// </summary>
        public override string ToString()
        {
            int start = this.startCursor;
            return fullString.Substring(start, this.endCursor - start);
        }
    }
}
