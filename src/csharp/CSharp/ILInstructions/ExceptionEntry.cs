/*
 * Holds one exception-handling clause of a method body as read-only values: the handler kind, a
 * catch type token, and the IL byte offsets and lengths of the try, filter and handler regions. It
 * is marked Serializable so that arrays of it, which Driver.MethodGetHandlers returns, cross an
 * AppDomain boundary by value.
 */
using System;

namespace CSharp
{
    [Serializable]
    public class ExceptionEntry
    {
        /// <summary>
        /// The clause flags as text, as Driver passes them: Clause, Filter, Finally or Fault.
        /// </summary>
        private readonly string handlerKind;
        /// <summary>
        /// Driver sets this to zero for every clause that is not a typed catch.
        /// </summary>
        private readonly int catchTypeToken;
        private readonly int tryStart;
        private readonly int tryLength;
        private readonly int filterStart;
        private readonly int handlerStart;
        private readonly int handlerLength;

        public ExceptionEntry(string handlerKind, int catchTypeToken, int tryStart, int tryLength, int filterStart, int handlerStart, int handlerLength)
        {
            this.handlerKind = handlerKind;
            this.catchTypeToken = catchTypeToken;
            this.tryStart = tryStart;
            this.tryLength = tryLength;
            this.filterStart = filterStart;
            this.handlerStart = handlerStart;
            this.handlerLength = handlerLength;
        }

        public string HandlerKind
        {
            get { return this.handlerKind; }
        }

        public int CatchTypeToken
        {
            get { return this.catchTypeToken; }
        }

        public int TryStart
        {
            get { return this.tryStart; }
        }

        public int TryLength
        {
            get { return this.tryLength; }
        }

        public int FilterStart
        {
            get { return this.filterStart; }
        }

        public int HandlerStart
        {
            get { return this.handlerStart; }
        }

        public int HandlerLength
        {
            get { return this.handlerLength; }
        }
    }
}
