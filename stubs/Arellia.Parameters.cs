// Stands in for the Privilege Manager agent's metadata collection.
using System.Collections.ObjectModel;
using System.Xml.Linq;

namespace Arellia.Parameters
{
    /// <summary>
    /// Named metadata values, each an element named by the value's name.
    /// </summary>
    public class MetadataValueCollection : Collection<XElement>
    {
        /// <summary>
        /// Adds the value under the name.
        /// </summary>
        public void Add(XName name, object value)
        {
            Add(new XElement(name, value));
        }
    }
}
