// Stands in for the Privilege Manager agent's action loader: signed actions in the agent data folder's Actions/.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Arellia.Data.Contracts.Agent.ApplicationControl.Actions;
using Thycotic.Security.Cryptography.Algorithms;
using Thycotic.Serialization;

namespace Arellia.Agent.ApplicationControl.Services
{
    /// <summary>
    /// Loads the agent's signed action files.
    /// </summary>
    public class XmlLoader
    {
        private readonly IDataContractSerializer _serializer;
        private readonly IXmlSignatureAlgorithm _algorithm;

        /// <summary>
        /// A loader that reads with the serializer and checks signatures with the algorithm.
        /// </summary>
        public XmlLoader(IDataContractSerializer serializer, IXmlSignatureAlgorithm algorithm)
        {
            _serializer = serializer;
            _algorithm = algorithm;
        }

        /// <summary>
        /// Reads Actions/&lt;actionId&gt;.xml; throws when it is not signed or has been altered.
        /// </summary>
        public DisplayAdvancedMessageContract LoadAdvancedMessageAction(Guid actionId)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(Path.Combine(ApplicationControlAgent.GetDataFolder("Actions"), actionId + ".xml"));

            if (!_algorithm.Verify(document))
            {
                throw new CryptographicException($"Action {actionId} is not signed or has been altered.");
            }

            return _serializer.ReadObject<DisplayAdvancedMessageContract>(new XmlNodeReader(document));
        }
    }
}
