// Stands in for the Privilege Manager agent's local control: approval requests are files in the agent data folder's Approvals/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Arellia.Agent.ApplicationControl;
using Arellia.Data.Contracts.Agent.Approval;
using Arellia.Parameters;

namespace Arellia.Agent
{
    /// <summary>
    /// Reaches the agent that runs on this machine.
    /// </summary>
    public static class AgentController
    {
        /// <summary>
        /// The local agent's control.
        /// </summary>
        public static LocalAgentControl GetLocalControl()
        {
            return new LocalAgentControl();
        }
    }

    /// <summary>
    /// The local agent's approval requests. An approver answers one by setting its Status to Approved or Denied.
    /// </summary>
    public class LocalAgentControl
    {
        #region Constants
        private static readonly XName PolicyIdXName = "{urn://metadata.arellia.com/}PolicyId";
        private static readonly XName FilePathXName = "{urn://metadata.arellia.com/}FilePath";
        #endregion

        #region Approvals
        /// <summary>
        /// Records a pending request of the approval type with its metadata.
        /// </summary>
        public ApprovalRequest RequestApproval(Guid approvalTypeId, MetadataValueCollection metadata)
        {
            Guid approvalRequestId = Guid.NewGuid();
            XElement request = new XElement("ApprovalRequest",
                new XElement("ApprovalRequestId", approvalRequestId),
                new XElement("ApprovalTypeId", approvalTypeId),
                new XElement("Status", ApprovalRequestStatusEnum.Pending),
                new XElement("Created", DateTime.UtcNow),
                new XElement("Metadata", metadata));
            request.Save(GetRequestPath(approvalRequestId));

            return ToApprovalRequest(request);
        }

        /// <summary>
        /// The requests of the ids, as they are now.
        /// </summary>
        public IEnumerable<ApprovalRequest> GetApprovalRequests(IEnumerable<Guid> approvalRequestIds)
        {
            return approvalRequestIds.Select(id => ToApprovalRequest(XElement.Load(GetRequestPath(id)))).ToList();
        }

        /// <summary>
        /// The newest pending or approved request of the type, not consumed, for the same file and policy.
        /// </summary>
        public ApprovalRequest GetExistingApproval(Guid approvalTypeId, MetadataValueCollection metadata)
        {
            return Directory.GetFiles(ApplicationControlAgent.GetDataFolder("Approvals"), "*.xml")
                .Select(XElement.Load)
                .Where(request => (Guid)request.Element("ApprovalTypeId") == approvalTypeId
                    && request.Element("ConsumedMetadata") == null
                    && GetValue(request.Element("Metadata").Elements(), FilePathXName) == GetValue(metadata, FilePathXName)
                    && GetValue(request.Element("Metadata").Elements(), PolicyIdXName) == GetValue(metadata, PolicyIdXName))
                .OrderByDescending(request => (DateTime)request.Element("Created"))
                .Select(ToApprovalRequest)
                .FirstOrDefault(request => request.Status != ApprovalRequestStatusEnum.Denied);
        }

        /// <summary>
        /// Marks the request consumed, with the metadata of what consumed it.
        /// </summary>
        public void ConsumeApproval(Guid approvalRequestId, MetadataValueCollection metadata)
        {
            XElement request = XElement.Load(GetRequestPath(approvalRequestId));
            request.Add(new XElement("ConsumedMetadata", metadata));
            request.Save(GetRequestPath(approvalRequestId));
        }
        #endregion

        #region Files
        private static string GetRequestPath(Guid approvalRequestId)
        {
            return Path.Combine(ApplicationControlAgent.GetDataFolder("Approvals"), approvalRequestId + ".xml");
        }

        private static string GetValue(IEnumerable<XElement> metadata, XName name)
        {
            return metadata.FirstOrDefault(value => value.Name == name)?.Value;
        }

        private static ApprovalRequest ToApprovalRequest(XElement request)
        {
            return new ApprovalRequest
            {
                ApprovalRequestId = (Guid)request.Element("ApprovalRequestId"),
                Status = (ApprovalRequestStatusEnum)Enum.Parse(typeof(ApprovalRequestStatusEnum), (string)request.Element("Status"), true)
            };
        }
        #endregion
    }

    /// <summary>
    /// Resolves the agent's assemblies for the helper.
    /// </summary>
    public class AcsAgentAssemblyResolver
    {
        private AcsAgentAssemblyResolver()
        {
        }

        /// <summary>
        /// The one resolver.
        /// </summary>
        public static AcsAgentAssemblyResolver Current { get; } = new AcsAgentAssemblyResolver();
    }
}
