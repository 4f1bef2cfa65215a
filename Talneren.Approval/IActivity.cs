/*
 * An activity record tied to one route step, with its document and owner.
 */
using BPMSoft.Core.Entities;

namespace Talneren.Approval
{
    public interface IActivity: IEntity
    {
        IApprovalElement ApprovalElement { get; }
        IDocument Document { get; }
        IContact Owner { get; }
        string Result { get; }
    }
}
