/*
 * A half-open span of offsets, from Start up to but excluding Start plus Length, compared by
 * value. Because it derives from MarshalByRefObject, it is passed by reference across application
 * domains.
 */
using System;

namespace CSharp
{
    public class Range : MarshalByRefObject
    {
        private readonly ulong start;
        private readonly ulong length;

        public Range(ulong start, ulong length)
        {
            this.start = start;
            this.length = length;
        }

        public ulong Start
        {
            get { return start; }
        }

        public ulong Length
        {
            get { return length; }
        }

        /// <summary>
        /// Checks if the supplied offset is within the range specified by this instance
        /// </summary>
        public bool Contains(ulong offset)
        {
            // Subtracting instead of adding avoids ulong overflow. With start 10 and length 5,
            // offsets 10 to 14 match, and offset 15 gives 5, which is not below 5.
            return (offset >= start) && (offset - start < length);
        }

        public override int GetHashCode()
        {
            return (int)(start * 2 + length * 4);
        }

        public override bool Equals(object obj)
        {
            if (obj is Range)
            {
                Range r = obj as Range;
                return (r.start == start && r.length == length);
            }
            return false;
        }
    }
}
