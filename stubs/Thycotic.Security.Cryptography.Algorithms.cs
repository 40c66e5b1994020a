// Stands in for the Privilege Manager agent's XML signature check: an enveloped XML-DSig signature with its RSA key in KeyInfo.
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Thycotic.Security.Cryptography.Algorithms
{
    /// <summary>
    /// Checks the signature of a signed XML document.
    /// </summary>
    public interface IXmlSignatureAlgorithm
    {
        /// <summary>
        /// True when the document carries one enveloped signature over the whole document and it holds.
        /// </summary>
        bool Verify(XmlDocument document);
    }

    /// <summary>
    /// The RSA XML-DSig signature algorithm.
    /// </summary>
    public class RsaXmlSignatureAlgorithm : IXmlSignatureAlgorithm
    {
        /// <inheritdoc />
        public bool Verify(XmlDocument document)
        {
            XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);

            if (signatures.Count != 1)
            {
                return false;
            }

            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)signatures[0]);
            return signedXml.SignedInfo.References.Count == 1
                && ((Reference)signedXml.SignedInfo.References[0]).Uri == ""
                && signedXml.CheckSignature();
        }
    }
}
