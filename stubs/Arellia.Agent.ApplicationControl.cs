// Stands in for the Privilege Manager agent's application control services and its data folder (ARELLIA_AGENT_DATA).
using System;
using System.IO;
using System.Runtime.Serialization;
using Arellia.Agent.ApplicationControl.Reporting;
using Arellia.Agent.Security.Cryptography.Algorithms;
using Arellia.Data.Contracts.Agent.ApplicationControl;
using Arellia.ServiceLocation;
using Thycotic.Serialization;

namespace Arellia.Agent.ApplicationControl
{
    /// <summary>
    /// The application control agent's services and data.
    /// </summary>
    public static class ApplicationControlAgent
    {
        /// <summary>
        /// Registers the agent's services with the ServiceLocator.
        /// </summary>
        public static void EnsureInitialised()
        {
            ServiceLocator.Register<IDataContractSerializer>(new DataContractSerializerService());
            ServiceLocator.Register<ISignatureAlgorithmProvider>(new SignatureAlgorithmProvider());
            ServiceLocator.Register<IHashAlgorithmFactory>(new HashAlgorithmFactory());
        }

        /// <summary>
        /// The named folder of the agent data folder (ARELLIA_AGENT_DATA, else Arellia/Agent under the common application data), made if missing.
        /// </summary>
        public static string GetDataFolder(string name)
        {
            string dataFolder = Environment.GetEnvironmentVariable("ARELLIA_AGENT_DATA");

            if (string.IsNullOrEmpty(dataFolder))
            {
                dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Arellia", "Agent");
            }

            return Directory.CreateDirectory(Path.Combine(dataFolder, name)).FullName;
        }
    }

    /// <summary>
    /// Creates the local application control service.
    /// </summary>
    public static class LocalAcsControlFactory
    {
        /// <summary>
        /// The local application control service.
        /// </summary>
        public static ILocalAcsControl GetLocalACSControl(bool connect)
        {
            return new LocalAcsControl();
        }

        private class LocalAcsControl : ILocalAcsControl
        {
            public void RecordJustifcation(ACJustificationInternal justification)
            {
                using (FileStream stream = File.Create(Path.Combine(ApplicationControlAgent.GetDataFolder("Justifications"), Guid.NewGuid() + ".xml")))
                {
                    new DataContractSerializer(typeof(ACJustificationInternal)).WriteObject(stream, justification);
                }
            }
        }
    }
}
