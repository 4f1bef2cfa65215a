/*
 * Status and kind values shared across the approval route; each step kind has a positive and a
 * negative ApprovalStatus.
 */
using System;

namespace Talneren.Approval
{
    public enum ActivityStatus
    {
        Todo,
        InWork,
        Completed,
    }
    /// <summary>
    /// Positive and negative values come in pairs by step kind: Approved and NotApproved, Completed
    /// and NotCompleted, Familiarized and NotFamiliarized, Signed and NotSigned.
    /// </summary>
    public enum ApprovalStatus
    {
        NotStarted,
        InProcess,
        Approved,
        NotApproved,
        Postponed,
        Completed,
        NotCompleted,
        Familiarized,
        NotFamiliarized,
        Signed,
        NotSigned,
    }
    public enum DocumentStatus
    {
        None,
        Approval,
        NeedWork,
        Draft,
    }
    public enum ElementType
    {
        Approval,
        ToDo,
        Reading,
        Signing,
    }
    public enum NodeType
    {
        Start,
        End,
        Action,
        Logical,
    }
}
