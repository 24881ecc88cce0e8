/*
 * Defines an exception that carries only a message string.
 */
using System;

namespace pluggableshared
{
    public class InvalidEvaluationException : Exception
    {
        public InvalidEvaluationException(string message) : base(message)
        {
        }
    }
}
