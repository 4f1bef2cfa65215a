/*
 * Drives a document through an approval route held as a graph of nodes and transitions. StartFrom
 * opens steps from the start node or from a given step, and Approve and NotApprove record one
 * participant's answer on a step's activity. Each answer then either starts the following steps,
 * waits at a parallel join, approves the whole document or sends it back for rework. Step statuses
 * saved on the graph's elements are the shared state: joins, restarts and final decisions are all
 * read from them. Route history, activity cancelling and feed messages go to the injected helpers.
 */
using BPMSoft.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Talneren.Approval
{
    public class ApprovalEngine : IApprovalEngine
    {
        /// <summary>
        /// The document whose route is being run; every document status change below is made on
        /// this instance.
        /// </summary>
        private readonly IDocument _document;
        private readonly IActivityFactory _activityFactory;
        private readonly IApprovalHistoryUtils _approvalHistoryUtils;
        private readonly ISocialUtils _socialUtils;

        public ApprovalEngine(IDocument document, IActivityFactory activityFactory,
            IApprovalHistoryUtils approvalHistoryUtils, ISocialUtils socialUtils)
        {
            _document = document;
            _activityFactory = activityFactory;
            _approvalHistoryUtils = approvalHistoryUtils;
            _socialUtils = socialUtils;
        }

        /// <summary>
        /// The document's approve state and cycle are reset before any step opens, so a restart
        /// begins a fresh cycle. From the start node, each action step directly after it is opened;
        /// if the start node has no outputs, the document status is left as it was.
        /// </summary>
        public ICollection<Entity> StartFrom(INode node, bool isProcess = false,
            bool useApprovedElementOnRouteRestart = false)
        {
            ICollection<Entity> activities = new List<Entity>();
            _document.ResetApproveState();
            _approvalHistoryUtils.UpdateApprovalElementsCycle(_document);
            if(node.Type == NodeType.Start)
            {
                if(node.Outputs.Count > 0)
                {
                    foreach(var transition in node.Outputs)
                    {
                        if(transition.End.Type == NodeType.Action)
                        {
                            var element = (IApprovalElement)transition.End;
                            activities = StartApprovalForElement(element, isProcess);
                        }
                    }
                    _document.Status = DocumentStatus.Approval;
                }
            }
            else if(node.Type == NodeType.Action)
            {
                var element = (IApprovalElement)node;
                // A step that feeds a join sits in a parallel block, so the whole block is
                // reopened and not just this step.
                if(IsParallel(element))
                {
                    activities = StartParallelApprove(element, useApprovedElementOnRouteRestart);
                }
                else
                {
                    activities = StartApprovalForElement(element, isProcess);
                }
                _document.Status = DocumentStatus.Approval;
            }
            return activities;
        }

        /// <summary>
        /// The first input's source is taken as the split node, and its outputs are the parallel
        /// branches. With useApprovedElementOnRouteRestart every action branch is reopened;
        /// otherwise branches already in a positive status are kept. Example: branches A Approved
        /// and B NotApproved reopen only B. Any exception, such as a step with no inputs, falls
        /// back to opening just the given step.
        /// </summary>
        private ICollection<Entity> StartParallelApprove(IApprovalElement element, bool useApprovedElementOnRouteRestart)
        {
            ICollection<Entity> activities = new List<Entity>();
            try
            {
                var parallelElements = element.Inputs[0].Start.Outputs.Select(x => x.End).ToList();
                foreach(var e in parallelElements)
                {
                    if(e.Type == NodeType.Action)
                    {
                        if(useApprovedElementOnRouteRestart)
                        {
                            activities = StartApprovalForElement((IApprovalElement)e, false);
                        }
                        else
                        {
                            var approvalStatus = ((IApprovalElement)e).Status;
                            if(approvalStatus != ApprovalStatus.Approved && approvalStatus != ApprovalStatus.Completed
                                && approvalStatus != ApprovalStatus.Familiarized && approvalStatus != ApprovalStatus.Signed)
                            {
                                activities = StartApprovalForElement((IApprovalElement)e, false);
                            }
                        }

                    }
                }
            }
            catch
            {
                activities = StartApprovalForElement(element, false);
            }
            return activities;
        }

        /// <summary>
        /// A step being reopened after rejection first has every action step upstream deleted. Its
        /// siblings under the same predecessor are then marked as not from the template, unless
        /// that predecessor is the start node.
        /// </summary>
        private ICollection<Entity> StartApprovalForElement(IApprovalElement element, bool isProcess = false)
        {
            if(element.Status == ApprovalStatus.NotApproved)
            {
                DeletePrevElements(element);
                foreach(var output in element.Inputs[0].Start.Outputs)
                {
                    if(!(output.Start is StartNode))
                    {
                        IApprovalElement sibling = (IApprovalElement)output.End;
                        sibling.IsTemplateRoute = false;
                        sibling.Save();
                    }
                }
            }
            // Duration is counted in hours: a Duration of 24 puts the deadline one day after now,
            // in UTC.
            element.Deadline = DateTime.UtcNow.AddHours(element.Duration);
            element.Status = ApprovalStatus.InProcess;
            element.Comment = " ";
            element.Save();
            return _activityFactory.CreateRouteActivities(element, isProcess);
        }

        /// <summary>
        /// Walks the inputs backwards and deletes each action step it reaches. Recursion stops only
        /// at nodes with no inputs, so the graph must have no cycles, and a node reached by two
        /// paths is visited twice.
        /// </summary>
        private void DeletePrevElements(INode element)
        {
            foreach(var input in element.Inputs)
            {
                if(input.Start.Type == NodeType.Action)
                {
                    ((IApprovalElement)input.Start).Delete();
                }
                DeletePrevElements(input.Start);
            }
        }

        /// <summary>
        /// Moves the current cycle's steps to history, then marks the document approved and clears
        /// its route status.
        /// </summary>
        private void ApproveDocument(IApprovalElement element)
        {
            var cycle = _approvalHistoryUtils.GetCurrentCycle(_document);
            _approvalHistoryUtils.MoveApprovalElementsToHistory(cycle, _document, element);
            _document.Status = DocumentStatus.None;
            _document.IsApproved = true;
        }

        /// <summary>
        /// Maps the step kind to its success status; Approval and any kind not listed give
        /// Approved. GetNegativeApprovalStatus below is its counterpart.
        /// </summary>
        private static ApprovalStatus GetPositiveApprovalStatus(ElementType elementType)
        {
            switch(elementType)
            {
                case ElementType.ToDo:
                    return ApprovalStatus.Completed;
                case ElementType.Reading:
                    return ApprovalStatus.Familiarized;
                case ElementType.Signing:
                    return ApprovalStatus.Signed;
                case ElementType.Approval:
                default:
                    return ApprovalStatus.Approved;
            }
        }

        private static ApprovalStatus GetNegativeApprovalStatus(ElementType elementType)
        {
            switch(elementType)
            {
                case ElementType.ToDo:
                    return ApprovalStatus.NotCompleted;
                case ElementType.Reading:
                    return ApprovalStatus.NotFamiliarized;
                case ElementType.Signing:
                    return ApprovalStatus.NotSigned;
                case ElementType.Approval:
                default:
                    return ApprovalStatus.NotApproved;
            }
        }

        /// <summary>
        /// With WaitAllGroupMembers the step stays InProcess, and the caller's flags tell whether
        /// the whole group has answered: hasNotCompleted means some members are still pending, and
        /// hasNotApproved means someone rejected. Without it, this one answer decides the step and
        /// its owner becomes the step's contact.
        /// </summary>
        public void Approve(IActivity activity, string comment, IActivity parentActivity = null, bool hasNotApproved = false, bool hasNotCompleted = false)
        {
            var element = activity.ApprovalElement;
            if(element.WaitAllGroupMembers)
                element.Status = ApprovalStatus.InProcess;
            else
            {
                element.Status = GetPositiveApprovalStatus(element.ElementType);
                element.Contact = activity.Owner;
            }
            element.Comment = comment;
            element.FactDate = DateTime.UtcNow;
            element.Save();
            // When a group or role holds the step and one answer is enough, the other members'
            // open activities are cancelled.
            if((element.Group.Id != Guid.Empty || element.Role.Id != Guid.Empty) && !element.WaitAllGroupMembers)
            {
                _approvalHistoryUtils.CancelGroupActivities(activity.Id, element.Id);
            }

            // Under WaitAllGroupMembers the contact is not set above, so the message depends on a
            // contact saved earlier.
            if(!string.IsNullOrEmpty(comment) && element.Contact != null)
            {
                _socialUtils.AddMessage("<p>Шаг маршрута завершен с комментарием:</p>" + WebUtility.HtmlEncode(comment), _document, element.Contact.Id);
            }

            if(element.WaitAllGroupMembers)
            {
                // Every member has answered and at least one rejected, so the step ends with a
                // negative status. Unless the block waits for all branches, the other steps are
                // stopped and the document is sent back at once.
                if(hasNotApproved && !hasNotCompleted)
                {
                    if(!element.WaitAllBeforeStop)
                    {
                        _approvalHistoryUtils.StopApprovalByIndex(activity.Document.Id, element.Index);
                        _approvalHistoryUtils.CancelActivities(_document, false);
                        FinalNotApprove(element, comment);
                    }
                    _activityFactory.CompleteActivity(parentActivity.Id, new Guid("4BDBB88F-58E6-DF11-971B-001D60E938C6"), element.ElementType, false);
                    element.Status = GetNegativeApprovalStatus(element.ElementType);
                    element.Save();
                }
                else if(!hasNotApproved && !hasNotCompleted)
                {
                    // The step counts as passed before the route moves on, so that a join after it
                    // can open; with wait-all, the join is left to the check below.
                    element.Status = GetPositiveApprovalStatus(element.ElementType);
                    element.Save();
                    if(!IsLastElement(element) && !element.WaitAllBeforeStop)
                    {
                        ContinueToNextElement(element);
                    }
                    else if(!element.WaitAllBeforeStop)
                    {
                        _approvalHistoryUtils.StopApprovalByIndex(activity.Document.Id, element.Index);
                        _approvalHistoryUtils.CancelActivities(_document, false);
                        ApproveDocument(element);
                    }
                    _activityFactory.CompleteActivity(parentActivity.Id, new Guid("4BDBB88F-58E6-DF11-971B-001D60E938C6"), element.ElementType, true);
                }
            }

            // This also runs after the group branch above. The join after the step is checked: a
            // rejection with no branch still InProcess ends the route, while all branches positive
            // moves on. Example: A Approved, B NotApproved and C InProcess does neither, so the
            // route waits for C.
            if(element.WaitAllBeforeStop)
            {
                var node = element.Outputs[0].End;
                if(HasAnyElementNotApproved(node) && IsAllParallelDone(node))
                {
                    FinalNotApprove(element, comment);
                }
                else if(IsAllParallelApproved(node))
                {
                    if(IsLastElement(element))
                    {
                        ApproveDocument(element);
                    }
                    else
                    {
                        ContinueToNextElement(element);
                    }
                }
            }
            else if(!element.WaitAllBeforeStop && !element.WaitAllGroupMembers)
            {
                // A step with no outputs leaves the route and the document status as they are.
                if(element.Outputs.Count > 0)
                {
                    if(IsLastElement(element))
                    {
                        ApproveDocument(element);
                    }
                    else
                    {
                        ContinueToNextElement(element);
                    }
                }
            }
        }

        /// <summary>
        /// Action successors open directly. A join opens its own successors only once all its
        /// inputs are positive, and a join leading to the end approves the document. A direct
        /// transition to the end is not handled here; callers check IsLastElement first.
        /// </summary>
        private void ContinueToNextElement(IApprovalElement element)
        {
            foreach(var output in element.Outputs)
            {
                if(output.End.Type == NodeType.Action)
                {
                    StartApprovalForElement((IApprovalElement)output.End);
                }
                else if(output.End.Type == NodeType.Logical)
                {
                    var logicalElement = (ILogicalElement)output.End;
                    if(IsAllParallelApproved(logicalElement))
                    {
                        foreach(var op in logicalElement.Outputs)
                        {
                            if(op.End.Type == NodeType.Action)
                            {
                                StartApprovalForElement((IApprovalElement)op.End);
                            }
                            else if(op.End.Type == NodeType.End)
                            {
                                ApproveDocument(element);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only action inputs count, so a node with no action inputs reports true.
        /// </summary>
        private bool IsAllParallelApproved(INode node)
        {
            foreach(var input in node.Inputs)
            {
                if(input.Start.Type == NodeType.Action)
                {
                    IApprovalElement inputElement = (IApprovalElement)input.Start;
                    if(inputElement.Status != ApprovalStatus.Approved && inputElement.Status != ApprovalStatus.Familiarized && inputElement.Status != ApprovalStatus.Completed
                        && inputElement.Status != ApprovalStatus.Signed)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Only InProcess counts as unfinished, so NotStarted or any decided status passes.
        /// </summary>
        private bool IsAllParallelDone(INode node)
        {
            foreach(var input in node.Inputs)
            {
                if(input.Start.Type == NodeType.Action)
                {
                    IApprovalElement inputElement = (IApprovalElement)input.Start;
                    if(inputElement.Status == ApprovalStatus.InProcess)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// True when any output, not only the first, leads to the end node.
        /// </summary>
        private bool IsLastElement(INode node)
        {
            ITransition transitionToEnd = node.Outputs.FirstOrDefault(t => t.End.Type == NodeType.End);
            if(transitionToEnd != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records who answered, the comment and the time, without touching the status or the
        /// route.
        /// </summary>
        public void SimpleSaving(IActivity activity, string comment)
        {
            var element = activity.ApprovalElement;
            element.Contact = activity.Owner;
            element.Comment = comment;
            element.FactDate = DateTime.UtcNow;
            element.Save();
        }

        /// <summary>
        /// True as soon as any action input holds one of the four negative statuses.
        /// </summary>
        private bool HasAnyElementNotApproved(INode node)
        {
            foreach(var input in node.Inputs)
            {
                if(input.Start.Type == NodeType.Action)
                {
                    IApprovalElement inputElement = (IApprovalElement)input.Start;
                    if(inputElement.Status == ApprovalStatus.NotApproved ||
                        inputElement.Status == ApprovalStatus.NotFamiliarized ||
                        inputElement.Status == ApprovalStatus.NotCompleted ||
                        inputElement.Status == ApprovalStatus.NotSigned)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Mirrors Approve for a rejection. A step outside a parallel block sends the document back
        /// at once. Inside one, the other branches are either stopped now or, with
        /// WaitAllBeforeStop, allowed to finish first, and the last to finish triggers the rework.
        /// Under WaitAllGroupMembers this happens only once no member is still pending.
        /// </summary>
        public void NotApprove(IActivity activity, string comment, IActivity parentActivity = null, bool hasNotApproved = false, bool hasNotCompleted = false)
        {
            var element = activity.ApprovalElement;
            if(element.WaitAllGroupMembers)
                element.Status = ApprovalStatus.InProcess;
            else
            {
                element.Status = GetNegativeApprovalStatus(element.ElementType);
                element.Contact = activity.Owner;
            }
            element.Comment = comment;
            element.FactDate = DateTime.UtcNow;
            element.Save();

            // The message text is HTML, so the comment is added to it encoded.
            if(element.Contact != null)
            {
                _socialUtils.AddMessage("<p>Шаг маршрута завершен с комментарием:</p>" + WebUtility.HtmlEncode(comment), _document, element.Contact.Id);
            }

            // Group activities are cancelled only when neither wait mode is on; in the wait modes
            // the other answers are still needed.
            if((element.Group.Id != Guid.Empty || element.Role.Id != Guid.Empty) && !element.WaitAllBeforeStop && !element.WaitAllGroupMembers)
            {
                _approvalHistoryUtils.CancelGroupActivities(activity.Id, element.Id);
            }

            if(element.WaitAllGroupMembers)
            {
                if(!hasNotCompleted)
                {
                    _activityFactory.CompleteActivity(parentActivity.Id, new Guid("4BDBB88F-58E6-DF11-971B-001D60E938C6"), element.ElementType, false);
                    element.Status = GetNegativeApprovalStatus(element.ElementType);
                    element.Save();
                    if(IsParallel(element))
                    {
                        if(element.WaitAllBeforeStop)
                        {
                            if(IsAllParallelDone(element.Outputs[0].End))
                            {
                                FinalNotApprove(element, comment);
                            }
                        }
                        else
                        {
                            _approvalHistoryUtils.StopApprovalByIndex(activity.Document.Id, element.Index);
                            _approvalHistoryUtils.CancelActivities(_document, false);
                            FinalNotApprove(element, comment);
                        }
                    }
                    else
                    {
                        FinalNotApprove(element, comment);
                    }
                }
            }
            else if(IsParallel(element))
            {
                if(element.WaitAllBeforeStop)
                {
                    if(IsAllParallelDone(element.Outputs[0].End))
                    {
                        FinalNotApprove(element, comment);
                    }
                }
                else
                {
                    _approvalHistoryUtils.StopApprovalByIndex(activity.Document.Id, element.Index);
                    _approvalHistoryUtils.CancelActivities(_document, false);
                    FinalNotApprove(element, comment);
                }
            }
            else
            {
                FinalNotApprove(element, comment);
            }
        }

        /// <summary>
        /// Collects the comments of rejected action inputs to the join, in input order.
        /// </summary>
        private List<string> GetAllComments(ILogicalElement node)
        {
            List<string> comments = new List<string>();
            foreach(var input in node.Inputs)
            {
                if(input.Start.Type == NodeType.Action)
                {
                    IApprovalElement inputElement = (IApprovalElement)input.Start;
                    if(inputElement.Status == ApprovalStatus.NotApproved ||
                        inputElement.Status == ApprovalStatus.NotFamiliarized ||
                        inputElement.Status == ApprovalStatus.NotCompleted ||
                        inputElement.Status == ApprovalStatus.NotSigned)
                    {
                        comments.Add(inputElement.Comment);
                    }
                }
            }
            return comments;
        }

        /// <summary>
        /// The document is marked as needing rework before anything else, so an exception swallowed
        /// below still leaves that status. When more than one branch at the join rejected, their
        /// comments replace the given one: "x" and "y" become "\nx\ny"; with a single rejection the
        /// given comment is kept.
        /// </summary>
        private void FinalNotApprove(IApprovalElement element, string comment)
        {
            _document.Status = DocumentStatus.NeedWork;
            _document.IsApproved = false;
            try
            {
                var logicalElement = element.Outputs[0].End as ILogicalElement;
                if(logicalElement != null)
                {
                    List<string> comments = GetAllComments(logicalElement);
                    if(comments.Count > 1)
                    {
                        comment = "";
                        foreach(var c in comments)
                        {
                            comment += "\n" + c;
                        }
                    }
                }
            }
            catch(Exception)
            {

            }
            // The rework activity is created only when the document is not on a new route.
            if(!_document.IsNewRoute)
                _activityFactory.CreateToWorkActivity(comment);
        }

        /// <summary>
        /// Only the first output is checked; a step whose first output leads to a join counts as
        /// parallel.
        /// </summary>
        private static bool IsParallel(IApprovalElement element)
        {
            if(element.Outputs.Count > 0)
            {
                var node = element.Outputs[0].End;
                if(node.Type == NodeType.Logical)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops the route through the history helper and returns the document to Draft.
        /// </summary>
        public void Stop()
        {
            _approvalHistoryUtils.StopApproval(_document);
            _document.Status = DocumentStatus.Draft;
        }
    }
}
