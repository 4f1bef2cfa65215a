// Runs a document through the route Start -> Review -> (Legal | Reading) -> join -> Signing -> End,
// and starts and stops a second document, printing the statuses after each call.
using ApprovalPlatform;
using System;
using System.Linq;
using Talneren.Approval;

// One store backs both documents, so the steps, tasks, history and feed messages of D-1 and D-2
// share the same lists; the helpers below find their items by step or by document.
var store = new ApprovalStore();

// Saves the step into the store's steps before it is linked into a route, with a Duration of 24,
// which the tests show becomes a deadline 24 hours ahead.
ApprovalElement Step(Document document, string title, ElementType type, int index)
{
    var step = new ApprovalElement(store, document) { Title = title, ElementType = type, Index = index, Duration = 24 };
    step.Save();
    return step;
}

// Picks the newest open task of the step, since a restart gives the step a fresh task while the
// old one is closed; Last throws if the step has no open task, so each call must follow the call
// that started that step.
IActivity OpenTask(ApprovalElement step) => store.Activities.Last(a => a.ApprovalElement == step && a.IsOpen);

void Print(string call, Document document, params ApprovalElement[] steps)
{
    Console.WriteLine($"{call}: document {document.Number} {document.Status}, approved: {document.IsApproved}");
    foreach(var step in steps)
        Console.WriteLine($"    {step.Title}: {step.Status}");
    // A task with no route step is the owner's rework task; LastOrDefault shows the newest one for
    // this document and prints nothing before any rejection.
    var rework = store.Activities.LastOrDefault(a => a.Document == document && a.ApprovalElement == null);
    if(rework != null)
        Console.WriteLine($"    rework task: {rework.Comment}");
}

var document = new Document { Number = "D-1" };
var engine = new ApprovalEngine(document, new ActivityFactory(store, document), new ApprovalHistoryUtils(store), new SocialUtils(store));
var start = new StartNode();
var join = new LogicalElement();
var review = Step(document, "Review", ElementType.Approval, 1);
// Legal and Reading share index 2 as the two branches after Review, in the same way as the tests'
// parallel blocks.
var legal = Step(document, "Legal", ElementType.Approval, 2);
var reading = Step(document, "Reading", ElementType.Reading, 2);
var signing = Step(document, "Signing", ElementType.Signing, 3);
Transition.LinkNodes(start, review);
Transition.LinkNodes(review, legal);
Transition.LinkNodes(review, reading);
// Both branches lead into the one join, and only the join leads on to Signing.
Transition.LinkNodes(legal, join);
Transition.LinkNodes(reading, join);
Transition.LinkNodes(join, signing);
Transition.LinkNodes(signing, new EndNode());
var all = new[] { review, legal, reading, signing };

engine.StartFrom(start);
Print("StartFrom(Start)", document, all);
engine.Approve(OpenTask(review), "Looks right");
Print("Approve(Review)", document, all);
// Rejecting one branch stops the other branch, cancels its task and sends the document to rework,
// with the comment on the rework task.
engine.NotApprove(OpenTask(legal), "Clause 4 needs a deadline");
Print("NotApprove(Legal)", document, all);
// Restarting from the rejected step drops the steps before it from the route; Reading must have an
// open task again afterwards, or OpenTask below throws.
engine.StartFrom(legal);
Print("StartFrom(Legal)", document, all);
engine.Approve(OpenTask(legal), "");
Print("Approve(Legal)", document, all);
engine.Approve(OpenTask(reading), "");
Print("Approve(Reading)", document, all);
engine.Approve(OpenTask(signing), "Signed");
Print("Approve(Signing)", document, all);

var second = new Document { Number = "D-2" };
// The second document gets its own engine and task factory but writes into the same store.
var secondEngine = new ApprovalEngine(second, new ActivityFactory(store, second), new ApprovalHistoryUtils(store), new SocialUtils(store));
var secondStart = new StartNode();
var check = Step(second, "Check", ElementType.ToDo, 1);
Transition.LinkNodes(secondStart, check);
Transition.LinkNodes(check, new EndNode());
secondEngine.StartFrom(secondStart);
Print("StartFrom(Start)", second, check);
// Stop cancels the step's open task, sets the step back to not started and returns the document to
// draft.
secondEngine.Stop();
Print("Stop()", second, check);
