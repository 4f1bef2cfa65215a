/*
 * One step of an approval route: a graph node that is also a saved record with its assignee,
 * timing, status and wait options.
 */
using BPMSoft.Core.Entities;
using System;

namespace Talneren.Approval
{
    public interface IApprovalElement : IEntity, INode
    {
        int Index { get; }
        IContact Contact { get; set; }
        IContact Substituted { get; set; }
        IGroup Group { get; }
        Guid ActivityCategoryId { get; }
        IRole Role { get; }
        /// <summary>
        /// Read as a number of hours when the step's deadline is set.
        /// </summary>
        int Duration { get; }
        int Days { get; }
        int Cycle { get; set; }
        string Title { get; }
        bool IsTemplateRoute { get; set; }
        ApprovalStatus Status { get; set; }
        ElementType ElementType { get; set; }
        string Comment { get; set; }
        DateTime Deadline { get; set; }
        DateTime FactDate { get; set; }
        bool IsProcess { get; set; }
        Guid ProcessUId { get; set; }
        /// <summary>
        /// When set, a rejection in a parallel block waits for the other branches to finish before
        /// the document is sent back.
        /// </summary>
        bool WaitAllBeforeStop { get; set; }
        string BlockId { get; set; }
        string ElementId { get; set; }
        /// <summary>
        /// When set, the step stays InProcess until every group member has answered.
        /// </summary>
        bool WaitAllGroupMembers { get; set; }

        void Save();
        void Delete();
    }
}
