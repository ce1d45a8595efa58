/*
 * Exception carrying only a message, adding nothing to the base Exception.
 */
using System;

namespace Reference
{
    public class InvalidDateFormatException : Exception
    {
        public InvalidDateFormatException(string message)
            : base(message)
        {
        }
    }
}
