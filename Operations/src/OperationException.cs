/*
 * Operation failure exception; the constructors accept nothing or just a message.
 */
using System;

namespace Operations
{
    public class OperationException : Exception
    {
        public OperationException()
        { }

        public OperationException(
            string message)
            : base(message)
        { }
    }
}
