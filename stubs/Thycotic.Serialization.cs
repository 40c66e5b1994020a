// Stands in for the Privilege Manager agent's serializer service, on System.Runtime.Serialization.DataContractSerializer.
using System.Runtime.Serialization;
using System.Xml;

namespace Thycotic.Serialization
{
    /// <summary>
    /// Reads data contracts.
    /// </summary>
    public interface IDataContractSerializer
    {
        /// <summary>
        /// Reads an object of type T from the reader.
        /// </summary>
        T ReadObject<T>(XmlReader reader);
    }

    /// <summary>
    /// The IDataContractSerializer of the agent.
    /// </summary>
    public class DataContractSerializerService : IDataContractSerializer
    {
        /// <inheritdoc />
        public T ReadObject<T>(XmlReader reader)
        {
            return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
        }
    }
}
