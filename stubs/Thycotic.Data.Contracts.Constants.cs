// Stands in for the Privilege Manager agent's hash algorithm ids.
namespace Thycotic.Data.Contracts.Constants
{
    /// <summary>
    /// The ids of the hash algorithms that the agent computes for a file.
    /// </summary>
    public static class HashAlgorithms
    {
        /// <summary>
        /// SHA-1.
        /// </summary>
        public const string SHA1Id = "SHA1";

        /// <summary>
        /// SHA-256.
        /// </summary>
        public const string SHA256Id = "SHA256";

        /// <summary>
        /// Every id, in the order the hashes are computed.
        /// </summary>
        public static readonly string[] All = { SHA1Id, SHA256Id };
    }
}
