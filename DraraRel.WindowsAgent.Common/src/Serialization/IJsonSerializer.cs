namespace DraraRel.WindowsAgent.Common.Serialization
{
    /// <summary>
    /// Simple contract of a json serializer.
    /// </summary>
    public interface IJsonSerializer
    {
        /// <summary>
        /// Serializes a specified object into a json string.
        /// </summary>
        string Serialize<T>(T entity);

        /// <summary>
        /// Deserializes a json string into an entity of a given type.
        /// </summary>
        T? Deserialize<T>(string json);
    }
}
