/*
 * Failure outcome of Serialization, holding the caught exception. Deserializing also passes the
 * validation events gathered before the failure, while the one-argument constructor, used by the
 * serialize methods, leaves ValidationEventArgs null.
 */
namespace Winify.Utilities.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Schema;
    using Horizon.Utilities.Serialization;
    using JetBrains.Annotations;

    [PublicAPI]
    public class SerializationFailure : SerializationState
    {
        public SerializationFailure(Exception exception)
        {
            Exception = exception;
        }

        public SerializationFailure(Exception exception, List<ValidationEventArgs> validationEventArgs) : this(exception)
        {
            ValidationEventArgs = validationEventArgs;
        }

        public Exception Exception { get; set; }

        public List<ValidationEventArgs> ValidationEventArgs { get; }
    }
}
