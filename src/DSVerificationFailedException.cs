/*
 * Defines the exception the XML signature verifier throws for any failure. Its constructors only
 * pass a message, an inner exception or serialization data on to Exception, and the class adds no
 * state of its own.
 */
using System;
using System.Runtime.Serialization;

namespace DSLibrary
{
    [Serializable]
    public class DSVerificationFailedException : Exception
    {
        public DSVerificationFailedException()
            : base()
        { }
        public DSVerificationFailedException(string message)
            : base(message)
        { }
        public DSVerificationFailedException(string message, Exception inner)
            : base(message, inner)
        { }

        // This constructor is needed for serialization.
        protected DSVerificationFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
