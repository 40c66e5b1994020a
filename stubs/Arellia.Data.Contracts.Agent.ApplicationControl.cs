// Stands in for the Privilege Manager agent's justification contract.
using System;
using System.Collections.Generic;

namespace Arellia.Data.Contracts.Agent.ApplicationControl
{
    /// <summary>
    /// A user's justification for starting a program.
    /// </summary>
    public class ACJustificationInternal
    {
        /// <summary>
        /// The program file's hashes by algorithm id.
        /// </summary>
        public Dictionary<string, string> FileHahes { get; set; }

        /// <summary>
        /// The parent file's hashes by algorithm id.
        /// </summary>
        public Dictionary<string, string> ParentFileHahes { get; set; }

        /// <summary>
        /// The hashes of the file that the command line names, by algorithm id.
        /// </summary>
        public Dictionary<string, string> SecondaryFileHahes { get; set; }

        /// <summary>
        /// The command line.
        /// </summary>
        public string Arguments { get; set; }

        /// <summary>
        /// The policy whose action asked for the justification.
        /// </summary>
        public Guid PolicyId { get; set; }

        /// <summary>
        /// The program file's path.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// The user's SID.
        /// </summary>
        public string UserSid { get; set; }

        /// <summary>
        /// The reason the user gave.
        /// </summary>
        public string Justification { get; set; }
    }
}
