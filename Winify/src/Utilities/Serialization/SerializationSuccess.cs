/*
 * Success outcome of Serialization. Deserializing sets Result and a validation list that may still
 * hold errors, while the parameterless constructor, used after serializing, leaves Result at
 * default(T) and the list null.
 */
namespace Winify.Utilities.Serialization
{
    using System.Collections.Generic;
    using System.Xml.Schema;
    using Horizon.Utilities.Serialization;
    using JetBrains.Annotations;

    [PublicAPI]
    public class SerializationSuccess<T> : SerializationState
    {
        public SerializationSuccess()
        {
        }

        public SerializationSuccess(T result) : this()
        {
            Result = result;
        }

        public SerializationSuccess(T result, List<ValidationEventArgs> validationEventArgs) : this(result)
        {
            ValidationEventArgs = validationEventArgs;
        }

        public T Result { get; }

        public List<ValidationEventArgs> ValidationEventArgs { get; }
    }
}
