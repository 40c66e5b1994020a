// Stands in for the Privilege Manager agent's algorithm providers, on System.Security.Cryptography.
using System.Security.Cryptography;
using Thycotic.Security.Cryptography.Algorithms;

namespace Arellia.Agent.Security.Cryptography.Algorithms
{
    /// <summary>
    /// Provides the algorithm that checks the agent's signed files.
    /// </summary>
    public interface ISignatureAlgorithmProvider
    {
        /// <summary>
        /// The default signature algorithm.
        /// </summary>
        IXmlSignatureAlgorithm GetDefaultSigningAlgorithm();
    }

    /// <summary>
    /// Creates hash algorithms by id.
    /// </summary>
    public interface IHashAlgorithmFactory
    {
        /// <summary>
        /// Creates the hash algorithm of the id.
        /// </summary>
        HashAlgorithm Create(string algorithmId);
    }

    /// <summary>
    /// The ISignatureAlgorithmProvider of the agent.
    /// </summary>
    public class SignatureAlgorithmProvider : ISignatureAlgorithmProvider
    {
        /// <inheritdoc />
        public IXmlSignatureAlgorithm GetDefaultSigningAlgorithm()
        {
            return new RsaXmlSignatureAlgorithm();
        }
    }

    /// <summary>
    /// The IHashAlgorithmFactory of the agent.
    /// </summary>
    public class HashAlgorithmFactory : IHashAlgorithmFactory
    {
        /// <inheritdoc />
        public HashAlgorithm Create(string algorithmId)
        {
            return HashAlgorithm.Create(algorithmId);
        }
    }
}
