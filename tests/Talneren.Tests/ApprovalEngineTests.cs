using ApprovalPlatform;
using System;
using System.Linq;
using Talneren.Approval;
using Xunit;

namespace Talneren.Tests
{
    public class ApprovalEngineTests
    {
        private readonly ApprovalStore _store = new ApprovalStore();
        private readonly Document _document = new Document();
        private readonly ApprovalEngine _engine;
        private readonly StartNode _start = new StartNode();
        private readonly EndNode _end = new EndNode();

        public ApprovalEngineTests()
        {
            _engine = new ApprovalEngine(_document, new ActivityFactory(_store, _document),
                new ApprovalHistoryUtils(_store), new SocialUtils(_store));
        }

        /// <summary>
        /// Saves the step before linking it from the given node; steps after one another get rising
        /// indexes, and waitAll sets WaitAllBeforeStop on the step.
        /// </summary>
        private ApprovalElement Step(INode from, int index = 1, bool waitAll = false)
        {
            var step = new ApprovalElement(_store, _document) { Index = index, Duration = 24, WaitAllBeforeStop = waitAll };
            step.Save();
            Transition.LinkNodes(from, step);
            return step;
        }

        /// <summary>
        /// Two parallel steps after the given node, joined before the end.
        /// </summary>
        private (ApprovalElement, ApprovalElement) ParallelBlock(INode from, int index = 1, bool waitAll = false)
        {
            // Both branches get the same index and the same waitAll setting, which is what makes
            // them one parallel block.
            var a = Step(from, index, waitAll);
            var b = Step(from, index, waitAll);
            // The join takes both branches as inputs and leads to the end node.
            Link(_end, Link(new LogicalElement(), a, b));
            return (a, b);
        }

        /// <summary>
        /// Returns the target node so that calls can nest, as in Link(_end, Link(join, a, b)).
        /// </summary>
        private static T Link<T>(T node, params INode[] from) where T : INode
        {
            foreach(var f in from)
                Transition.LinkNodes(f, node);
            return node;
        }

        private Activity OpenTask(ApprovalElement step)
        {
            // Single throws when the step has no open task or has more than one, so every lookup
            // also checks that a step has exactly one live task.
            return _store.Activities.Single(a => a.ApprovalElement == step && a.IsOpen);
        }

        private Activity Rework()
        {
            // Gives null while no rework task exists, and throws if there are two.
            return _store.Activities.SingleOrDefault(a => a.ApprovalElement == null);
        }

        [Fact]
        public void StartFromStartNodeStartsItsSteps()
        {
            var step = Step(_start);
            Link(_end, step);

            var tasks = _engine.StartFrom(_start);

            Assert.Equal(DocumentStatus.Approval, _document.Status);
            Assert.Equal(ApprovalStatus.InProcess, step.Status);
            // The deadline is set before this line reads the clock, so it lies at most 24 hours
            // ahead; the 23.9 lower bound allows up to six minutes between the two readings.
            Assert.InRange(step.Deadline, DateTime.UtcNow.AddHours(23.9), DateTime.UtcNow.AddHours(24));
            Assert.Same(OpenTask(step), Assert.Single(tasks));
            // The store starts each document at cycle 0, so the first start gives cycle 1.
            Assert.Equal(1, step.Cycle);
        }

        [Fact]
        public void StartNodeWithoutOutputsLeavesDocumentReset()
        {
            // Set beforehand to show that a start node with no outputs clears the approval flag as
            // well as the status.
            _document.IsApproved = true;

            Assert.Empty(_engine.StartFrom(_start));

            Assert.Equal(DocumentStatus.None, _document.Status);
            Assert.False(_document.IsApproved);
        }

        [Fact]
        public void RestartFromRejectedStepDeletesStepsBeforeIt()
        {
            var first = Step(_start);
            var second = Step(first, 2);
            Link(_end, second);
            _engine.StartFrom(_start);
            _engine.Approve(OpenTask(first), "");
            _engine.NotApprove(OpenTask(second), "no");

            // Restarting from the rejected second step removes the first step from the saved
            // steps, raises the cycle to 2 and marks the second step as no longer a template step.
            _engine.StartFrom(second);

            Assert.DoesNotContain(first, _store.Steps);
            Assert.Equal(ApprovalStatus.InProcess, second.Status);
            Assert.False(second.IsTemplateRoute);
            Assert.Equal(2, second.Cycle);
            Assert.Equal(DocumentStatus.Approval, _document.Status);
        }

        [Theory]
        [InlineData(false, ApprovalStatus.Approved)]
        [InlineData(true, ApprovalStatus.InProcess)]
        public void RestartFromParallelStepRestartsItsSiblings(bool useApproved, ApprovalStatus approvedSibling)
        {
            var first = Step(_start);
            var (a, b) = ParallelBlock(first, 2);
            _engine.StartFrom(_start);
            _engine.Approve(OpenTask(first), "");
            _engine.Approve(OpenTask(a), "");
            _engine.NotApprove(OpenTask(b), "no");

            // With useApproved false, the approved sibling keeps its Approved status; with true,
            // it is started again as well.
            _engine.StartFrom(b, false, useApproved);

            Assert.Equal(approvedSibling, a.Status);
            Assert.Equal(ApprovalStatus.InProcess, b.Status);
            // The restarted branch has exactly one open task, so its earlier task is not left open
            // beside the new one.
            Assert.Single(_store.Activities, t => t.ApprovalElement == b && t.IsOpen);
        }

        [Fact]
        public void ApprovingTheLastStepApprovesTheDocument()
        {
            var first = Step(_start);
            var second = Step(first, 2);
            Link(_end, second);
            _engine.StartFrom(_start);

            // The feed message ends with the comment HTML-encoded, so < becomes &lt;, > becomes
            // &gt; and & becomes &amp;, and it is posted under the step's contact.
            _engine.Approve(OpenTask(first), "fine <b>& done</b>");

            Assert.Equal(ApprovalStatus.InProcess, second.Status);
            var message = Assert.Single(_store.Messages);
            Assert.EndsWith("fine &lt;b&gt;&amp; done&lt;/b&gt;", message.Text);
            Assert.Equal(first.Contact.Id, message.ContactId);

            _engine.Approve(OpenTask(second), "");

            Assert.Equal(DocumentStatus.None, _document.Status);
            Assert.True(_document.IsApproved);
            // Once the last step is approved, both steps move from the saved steps into the
            // history, in route order.
            Assert.Equal(new[] { first, second }, _store.History);
            Assert.Empty(_store.Steps);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void JoinWaitsForEveryBranchBeforeTheEnd(bool lastIsWaitAllMembersStep)
        {
            var (a, b) = ParallelBlock(_start);
            b.WaitAllGroupMembers = lastIsWaitAllMembersStep;
            _engine.StartFrom(_start);

            _engine.Approve(OpenTask(a), "");
            Assert.Equal(DocumentStatus.Approval, _document.Status);

            // The parent task is passed as the third argument; the join must finish the route
            // whether or not the last branch waits for all its group members.
            var parent = new Activity { Document = _document };
            _store.Activities.Add(parent);
            _engine.Approve(OpenTask(b), "", parent);
            Assert.True(_document.IsApproved);
        }

        [Fact]
        public void GroupAnswerCancelsTheOtherMembersTasks()
        {
            var step = Step(_start);
            step.Group = new Group { Id = Guid.NewGuid() };
            Link(_end, step);
            _engine.StartFrom(_start);
            var answered = OpenTask(step);
            // A second member's task is added by hand, because the stub factory creates only one
            // task per step.
            var other = new Activity { ApprovalElement = step, Document = _document, Owner = new Contact() };
            _store.Activities.Add(other);

            _engine.Approve(answered, "");

            Assert.True(other.IsCancelled);
            Assert.False(answered.IsCancelled);
        }

        /// <summary>
        /// The rows give these outcomes: while members are still answering, the step stays in
        /// process and the parent has no result; when all are done and none rejected, the step is
        /// approved and the parent gets Positive; any rejection sets NotApproved, NeedWork and
        /// Negative.
        /// </summary>
        [Theory]
        [InlineData(false, true, ApprovalStatus.InProcess, DocumentStatus.Approval, null)]
        [InlineData(false, false, ApprovalStatus.Approved, DocumentStatus.Approval, "Positive")]
        [InlineData(true, false, ApprovalStatus.NotApproved, DocumentStatus.NeedWork, "Negative")]
        public void GroupOutcomeDecidesWaitAllMembersStep(bool hasNotApproved, bool hasNotCompleted,
            ApprovalStatus stepStatus, DocumentStatus documentStatus, string parentResult)
        {
            var step = Step(_start);
            step.WaitAllGroupMembers = true;
            step.Contact = null;
            var next = Step(step, 2);
            Link(_end, next);
            _engine.StartFrom(_start);
            var parent = new Activity { Document = _document };
            _store.Activities.Add(parent);

            _engine.Approve(OpenTask(step), "done", parent, hasNotApproved, hasNotCompleted);

            Assert.Equal(stepStatus, step.Status);
            Assert.Equal(documentStatus, _document.Status);
            Assert.Equal(parentResult, parent.Result);
            // The next step starts only in the row where the step is approved.
            Assert.Equal(stepStatus == ApprovalStatus.Approved, next.Status == ApprovalStatus.InProcess);
        }

        [Fact]
        public void WaitAllBlockDecidesWhenTheLastBranchIsApproved()
        {
            var (a, b) = ParallelBlock(_start, waitAll: true);
            _engine.StartFrom(_start);

            // In a wait-all block a rejection neither stops the other branch nor creates a rework
            // task; the outcome is decided once the last branch answers, and even that answer
            // being an approval still sends the document to rework.
            _engine.NotApprove(OpenTask(a), "no");
            Assert.Equal(ApprovalStatus.InProcess, b.Status);
            Assert.Null(Rework());

            _engine.Approve(OpenTask(b), "");
            Assert.Equal(DocumentStatus.NeedWork, _document.Status);
            Assert.NotNull(Rework());
        }

        [Fact]
        public void WaitAllBlockReworkCarriesEveryRejectedComment()
        {
            var (a, b) = ParallelBlock(_start, waitAll: true);
            _engine.StartFrom(_start);

            _engine.NotApprove(OpenTask(a), "first");
            Assert.Equal(DocumentStatus.Approval, _document.Status);
            _engine.NotApprove(OpenTask(b), "second");

            Assert.Equal(DocumentStatus.NeedWork, _document.Status);
            // Each rejected comment is added behind a newline, so "first" and "second" give
            // "\nfirst\nsecond"; a single step's rework comment in the rejection test has no
            // leading newline.
            Assert.Equal("\nfirst\nsecond", Rework().Comment);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RejectionSendsTheDocumentToRework(bool isNewRoute)
        {
            var step = Step(_start);
            Link(_end, step);
            _engine.StartFrom(_start);
            // IsNewRoute is set only after the start; when it is true no rework task is made,
            // though the feed message is still posted.
            _document.IsNewRoute = isNewRoute;

            _engine.NotApprove(OpenTask(step), "fix <it>");

            Assert.Equal(DocumentStatus.NeedWork, _document.Status);
            Assert.False(_document.IsApproved);
            Assert.Equal(ApprovalStatus.NotApproved, step.Status);
            Assert.EndsWith("fix &lt;it&gt;", Assert.Single(_store.Messages).Text);
            if(isNewRoute)
            {
                Assert.Null(Rework());
            }
            else
            {
                // The rework task keeps the comment as written, unlike the HTML-encoded feed
                // message, and it belongs to the document's owner.
                Assert.Equal("fix <it>", Rework().Comment);
                Assert.Same(_document.Owner, Rework().Owner);
            }
        }

        [Fact]
        public void ParallelRejectionStopsTheOtherBranch()
        {
            var (a, b) = ParallelBlock(_start);
            _engine.StartFrom(_start);
            var otherTask = OpenTask(b);

            _engine.NotApprove(OpenTask(a), "no");

            Assert.Equal(ApprovalStatus.NotStarted, b.Status);
            Assert.True(otherTask.IsCancelled);
            Assert.Equal(DocumentStatus.NeedWork, _document.Status);
            Assert.Equal("no", Rework().Comment);
        }

        [Fact]
        public void SimpleSavingRecordsTheAnswerOnly()
        {
            var step = Step(_start);
            Link(_end, step);
            _engine.StartFrom(_start);
            var task = OpenTask(step);
            // The task's owner is swapped for a new contact to show that SimpleSaving copies the
            // owner of the task onto the step.
            task.Owner = new Contact();

            _engine.SimpleSaving(task, "noted");

            Assert.Same(task.Owner, step.Contact);
            Assert.Equal("noted", step.Comment);
            // The fact date must fall within the last minute; the step and document statuses must
            // stay as they were.
            Assert.True(step.FactDate > DateTime.UtcNow.AddMinutes(-1));
            Assert.Equal(ApprovalStatus.InProcess, step.Status);
            Assert.Equal(DocumentStatus.Approval, _document.Status);
        }

        [Fact]
        public void StopReturnsTheDocumentToDraft()
        {
            var step = Step(_start);
            Link(_end, step);
            _engine.StartFrom(_start);
            var task = OpenTask(step);

            _engine.Stop();

            // Stopping gives Draft, unlike a finished route, which leaves the document with status
            // None.
            Assert.Equal(DocumentStatus.Draft, _document.Status);
            Assert.Equal(ApprovalStatus.NotStarted, step.Status);
            Assert.True(task.IsCancelled);
        }
    }
}
