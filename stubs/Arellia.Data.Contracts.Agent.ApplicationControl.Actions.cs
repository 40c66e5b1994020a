// Stands in for the Privilege Manager agent's Display Advanced Message action contract.
using System;
using System.Runtime.Serialization;

namespace Arellia.Data.Contracts.Agent.ApplicationControl.Actions
{
    /// <summary>
    /// A policy's Display Advanced Message action.
    /// </summary>
    [DataContract]
    public class DisplayAdvancedMessageContract
    {
        /// <summary>
        /// The window's title.
        /// </summary>
        [DataMember]
        public string Title { get; set; }

        /// <summary>
        /// The HTML message.
        /// </summary>
        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// 0: warning, 1: justification.
        /// </summary>
        [DataMember]
        public int MessageType { get; set; }

        /// <summary>
        /// The approval type to request, if the action asks for approval.
        /// </summary>
        [DataMember]
        public Guid? ApprovalTypeId { get; set; }

        /// <summary>
        /// True when an approval may fall back to an offline one.
        /// </summary>
        [DataMember]
        public bool OfflineApprovalFallbackAllowed { get; set; }
    }
}
