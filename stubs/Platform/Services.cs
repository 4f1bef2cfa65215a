// Stand-in for the platform services that the approval engine is handed (task factory, route history
// and feed), working on an in-memory ApprovalStore.
using BPMSoft.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using Talneren.Approval;

namespace ApprovalPlatform
{
    public class ActivityFactory : IActivityFactory
    {
        private readonly ApprovalStore _store;
        private readonly IDocument _document;

        public ActivityFactory(ApprovalStore store, IDocument document)
        {
            _store = store;
            _document = document;
        }

        public ICollection<Entity> CreateRouteActivities(IApprovalElement element, bool isProcess)
        {
            // Ignores isProcess and creates a single task, owned by the step's contact, with none
            // for group or role members; that is why the group test adds the other member's task
            // by hand.
            return new List<Entity> { Add(new Activity { ApprovalElement = element, Document = _document, Owner = element.Contact }) };
        }

        public IActivity CreateToWorkActivity(string comment)
        {
            return Add(new Activity { Document = _document, Owner = _document.Owner, Comment = comment });
        }

        public void CancelActivities(IApprovalElement element)
        {
            // Throws NotSupportedException in this stub, where the platform's service does the
            // work, so any engine path that reaches this call fails here; the same holds for the
            // three other members that throw below.
            throw new NotSupportedException();
        }

        public void CompleteActivity(Guid id, Guid activityStatus, ElementType elementType, bool isApprove)
        {
            var activity = _store.Activities.Single(a => a.Id == id);
            activity.Status = ActivityStatus.Completed;
            activity.StatusId = activityStatus;
            activity.Result = isApprove ? "Positive" : "Negative";
        }

        private Activity Add(Activity activity)
        {
            _store.Activities.Add(activity);
            return activity;
        }
    }

    public class ApprovalHistoryUtils : IApprovalHistoryUtils
    {
        private readonly ApprovalStore _store;

        public ApprovalHistoryUtils(ApprovalStore store)
        {
            _store = store;
        }

        public void MoveApprovalElementsToHistory(int cycle, IDocument doc, IApprovalElement element)
        {
            foreach(var step in StepsOf(doc.Id).Where(s => s.Cycle == cycle).ToList())
            {
                _store.Steps.Remove(step);
                _store.History.Add(step);
            }
        }

        public int GetCurrentCycle(IDocument doc)
        {
            return _store.Cycles.TryGetValue(doc.Id, out var cycle) ? cycle : 0;
        }

        public void UpdateApprovalElementsCycle(IDocument doc)
        {
            var cycle = _store.Cycles[doc.Id] = GetCurrentCycle(doc) + 1;
            foreach(var step in StepsOf(doc.Id))
                step.Cycle = cycle;
        }

        public void StopApproval(IDocument document)
        {
            Stop(StepsOf(document.Id));
        }

        public void StopApprovalByIndex(Guid documentId, int index)
        {
            Stop(StepsOf(documentId).Where(s => s.Index == index));
        }

        public void CancelActivities(IDocument document, bool all = true)
        {
            Cancel(_store.Activities.Where(a => a.Document == document && (all || a.ApprovalElement != null)));
        }

        public void CancelGroupActivities(Guid activityId, Guid approvalElementId)
        {
            Cancel(_store.Activities.Where(a => a.Id != activityId && a.ApprovalElement?.Id == approvalElementId));
        }

        public void CopyApprovalElementsToHistory(int cycle, IDocument doc, IApprovalElement element)
        {
            throw new NotSupportedException();
        }

        public int GetLastCycle(IDocument doc)
        {
            throw new NotSupportedException();
        }

        public void CancelApprovalPath(IDocument document)
        {
            throw new NotSupportedException();
        }

        private IEnumerable<ApprovalElement> StepsOf(Guid documentId)
        {
            return _store.Steps.Where(s => s.Document.Id == documentId);
        }

        private void Stop(IEnumerable<ApprovalElement> steps)
        {
            foreach(var step in steps.Where(s => s.Status == ApprovalStatus.InProcess).ToList())
            {
                step.Status = ApprovalStatus.NotStarted;
                Cancel(_store.Activities.Where(a => a.ApprovalElement == step));
            }
        }

        private static void Cancel(IEnumerable<Activity> activities)
        {
            foreach(var activity in activities.Where(a => a.IsOpen).ToList())
            {
                activity.Status = ActivityStatus.Completed;
                activity.IsCancelled = true;
            }
        }
    }

    public class SocialUtils : ISocialUtils
    {
        private readonly ApprovalStore _store;

        public SocialUtils(ApprovalStore store)
        {
            _store = store;
        }

        public void AddMessage(string text, IDocument document, Guid contactId)
        {
            _store.Messages.Add(new FeedMessage(text, document, contactId));
        }
    }
}
