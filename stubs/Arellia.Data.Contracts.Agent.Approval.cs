// Stands in for the Privilege Manager agent's approval contracts.
using System;
using System.Xml.Linq;

namespace Arellia.Data.Contracts.Agent.Approval
{
    /// <summary>
    /// Where an approval request stands.
    /// </summary>
    public enum ApprovalRequestStatusEnum
    {
        Pending,
        Approved,
        Denied
    }

    /// <summary>
    /// A request for approval, as the agent holds it now.
    /// </summary>
    public class ApprovalRequest
    {
        /// <summary>
        /// The request's id.
        /// </summary>
        public Guid ApprovalRequestId { get; set; }

        /// <summary>
        /// Where the request stands.
        /// </summary>
        public ApprovalRequestStatusEnum Status { get; set; }
    }

    /// <summary>
    /// The names of the metadata that an approval carries.
    /// </summary>
    public static class ApprovalMetadata
    {
        /// <summary>
        /// The id of the process that consumed the approval.
        /// </summary>
        public static readonly XName ApprovalConsumedByProcessId = "{urn://metadata.arellia.com/}ApprovalConsumedByProcessId";

        /// <summary>
        /// The path of the process that consumed the approval.
        /// </summary>
        public static readonly XName ApprovalConsumedByProcessPath = "{urn://metadata.arellia.com/}ApprovalConsumedByProcessPath";
    }
}
