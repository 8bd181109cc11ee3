/*
 * An exception that carries only a message, with no inner exception.
 */
using System;

namespace dradaria.agent.framework.exception
{
    public class GenericException : Exception
    {
        public GenericException(string message) : base(message)
        {
        }
    }
}
