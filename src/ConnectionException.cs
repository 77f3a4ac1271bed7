/*
 * An Exception whose only addition is a constructor that passes its message to the base class.
 */
using System;

namespace FenteFen
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base (message){}
    }
}
