/*
 * Defines a serializable exception type with no fields or behavior of its own. Each constructor
 * forwards its message, inner exception or serialization data unchanged to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace DSLibrary
{
    [Serializable]
    public class SigningDSFailedException : Exception
    {
        public SigningDSFailedException()
            : base()
        { }
        public SigningDSFailedException(string message)
            : base(message)
        { }
        public SigningDSFailedException(string message, Exception inner)
            : base(message, inner)
        { }

        // This constructor is needed for serialization.
        protected SigningDSFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
