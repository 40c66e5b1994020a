// Stands in for the Privilege Manager agent's application control reporting.
using Arellia.Data.Contracts.Agent.ApplicationControl;

namespace Arellia.Agent.ApplicationControl.Reporting
{
    /// <summary>
    /// The local application control service.
    /// </summary>
    public interface ILocalAcsControl
    {
        /// <summary>
        /// Records a user's justification with the agent.
        /// </summary>
        void RecordJustifcation(ACJustificationInternal justification);
    }
}
