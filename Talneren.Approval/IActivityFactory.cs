/*
 * Creates and completes the activities for route steps and for sending a document back to rework.
 */
using BPMSoft.Core.Entities;
using System;
using System.Collections.Generic;

namespace Talneren.Approval
{
    public interface IActivityFactory
    {
        ICollection<Entity> CreateRouteActivities(IApprovalElement element, bool isProcess);
        IActivity CreateToWorkActivity(string comment);
        void CancelActivities(IApprovalElement element);
        void CompleteActivity(Guid id, Guid activityStatus, ElementType elementType, bool isApprove);
    }
}
