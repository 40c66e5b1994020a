// Stands in for the Privilege Manager agent's file version information, on System.Diagnostics.FileVersionInfo.
using System;
using System.Diagnostics;

namespace Arellia.Agent.ApplicationControl.Models
{
    /// <summary>
    /// A file's version information, or the exception that reading it raised.
    /// </summary>
    public class FileVersionInformation
    {
        /// <summary>
        /// The version information read, or null.
        /// </summary>
        public FileVersionInfo Info { get; set; }

        /// <summary>
        /// The exception that reading raised, or null.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// The file's original name.
        /// </summary>
        public string OriginalFilename => Info?.OriginalFilename;

        /// <summary>
        /// The file's description.
        /// </summary>
        public string FileDescription => Info?.FileDescription;

        /// <summary>
        /// The file's version.
        /// </summary>
        public string FileVersion => Info?.FileVersion;

        /// <summary>
        /// The product's name.
        /// </summary>
        public string ProductName => Info?.ProductName;

        /// <summary>
        /// The product's version.
        /// </summary>
        public string ProductVersion => Info?.ProductVersion;

        /// <summary>
        /// The company's name.
        /// </summary>
        public string CompanyName => Info?.CompanyName;
    }

    /// <summary>
    /// Reads file version information.
    /// </summary>
    public static class FileVersionInfoUtil
    {
        /// <summary>
        /// The version information of the file; a failure is kept in its Exception.
        /// </summary>
        public static FileVersionInformation GetFileVersionInformation(string path)
        {
            FileVersionInformation information = new FileVersionInformation();

            try
            {
                information.Info = FileVersionInfo.GetVersionInfo(path);
            }
            catch (Exception ex)
            {
                information.Exception = ex;
            }

            return information;
        }
    }
}
