namespace Horizon.Utilities.Serialization
{
    /// <summary>
    /// The outcome of a serialization call: a SerializationSuccess or a SerializationFailure.
    /// </summary>
    public abstract class SerializationState
    {
    }
}
