/*
 * A sealed exception type carrying a message and an optional cause.
 */
using System;

namespace WelveTra.Core.Io
{
    public sealed class DocxReadException : Exception
    {
        /// <summary>
        /// Omitting inner leaves InnerException null.
        /// </summary>
        public DocxReadException(string message, Exception? inner = null) : base(message, inner) { }
    }
}
