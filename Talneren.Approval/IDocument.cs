/*
 * A document under approval, with its route status and approval flag.
 */
using BPMSoft.Core.Entities;
using System;

namespace Talneren.Approval
{
    public interface IDocument: IEntity
    {
        DocumentStatus Status { get; set; }
        IContact Owner { get; }
        IEntity Account { get; }
        bool IsApproved { get; set; }
        bool IsNewRoute { get; set; }
        DateTime Date { get; set; }
        string Number { get; }
        Guid TemplateId { get; set; }

        void ResetApproveState();
    }
}
