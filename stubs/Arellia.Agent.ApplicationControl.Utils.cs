// Stands in for the Privilege Manager agent's file and process utilities.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Arellia.Agent.Security.Cryptography.Algorithms;
using Arellia.Diagnostics;
using Thycotic.Data.Contracts.Constants;

namespace Arellia.Agent.ApplicationControl.Utils
{
    /// <summary>
    /// File utilities.
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// The file's hex digest for each id of HashAlgorithms.
        /// </summary>
        public static Dictionary<string, string> ComputeAllHashesForFilePath(IHashAlgorithmFactory hashFactory, string filePath)
        {
            Dictionary<string, string> hashes = new Dictionary<string, string>();

            foreach (string algorithmId in HashAlgorithms.All)
            {
                using (HashAlgorithm algorithm = hashFactory.Create(algorithmId))
                using (FileStream stream = File.OpenRead(filePath))
                {
                    hashes[algorithmId] = BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "");
                }
            }

            return hashes;
        }
    }

    /// <summary>
    /// Process utilities.
    /// </summary>
    public static class ProcUtils
    {
        /// <summary>
        /// The first argument after the program that names an existing file not in excludedPaths, or null.
        /// </summary>
        public static string GetSecondaryFilePathFromCommandline(string commandLine, string[] excludedPaths)
        {
            ICommandLineParser parser = new CommandLineParser();

            return parser.Split(commandLine).Skip(1)
                .FirstOrDefault(argument => File.Exists(argument) && !excludedPaths.Contains(argument, StringComparer.OrdinalIgnoreCase));
        }
    }
}
