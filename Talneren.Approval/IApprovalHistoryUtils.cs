/*
 * Keeps route history by cycle, stops a route and cancels its activities; the engine calls it when
 * a route starts, ends or is cut short.
 */
using System;

namespace Talneren.Approval
{
    public interface IApprovalHistoryUtils
    {
        void MoveApprovalElementsToHistory(int cycle, IDocument doc, IApprovalElement element);
        void CopyApprovalElementsToHistory(int cycle, IDocument doc, IApprovalElement element);
        int GetLastCycle(IDocument doc);
        int GetCurrentCycle(IDocument doc);
        void UpdateApprovalElementsCycle(IDocument doc);
        void StopApproval(IDocument document);
        void StopApprovalByIndex(Guid documentId, int index);
        void CancelActivities(IDocument document, bool all = true);
        void CancelApprovalPath(IDocument document);
        void CancelGroupActivities(Guid activityId, Guid approvalElementId);
    }
}
