/*
 * Starts a route, records positive and negative answers on steps, and stops a route.
 */
using BPMSoft.Core.Entities;
using System.Collections.Generic;

namespace Talneren.Approval
{
    public interface IApprovalEngine
    {
        ICollection<Entity> StartFrom(INode node, bool isProcess, bool useApprovedElementOnRouteRestart);
        void Approve(IActivity activity, string comment, IActivity parent, bool hasNotApproved, bool hasNotCompleted);
        void NotApprove(IActivity activity, string comment, IActivity parent, bool hasNotApproved, bool hasNotCompleted);
        void Stop();
    }
}
