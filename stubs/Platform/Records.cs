// Stand-in for the platform's stored records that the approval engine is handed: contacts, groups,
// roles, documents, route steps and tasks, kept in memory in one ApprovalStore.
using BPMSoft.Core.Entities;
using System;
using System.Collections.Generic;
using Talneren.Approval;

namespace ApprovalPlatform
{
    public class ApprovalStore
    {
        public List<ApprovalElement> Steps { get; } = new List<ApprovalElement>();
        public List<ApprovalElement> History { get; } = new List<ApprovalElement>();
        public List<Activity> Activities { get; } = new List<Activity>();
        public List<FeedMessage> Messages { get; } = new List<FeedMessage>();
        public Dictionary<Guid, int> Cycles { get; } = new Dictionary<Guid, int>();
    }

    public record FeedMessage(string Text, IDocument Document, Guid ContactId);

    public class Contact : IContact
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public class Group : IGroup
    {
        public Guid Id { get; set; }
    }

    public class Role : IRole
    {
        public Guid Id { get; set; }
    }

    public class Document : IDocument
    {
        public Guid Id { get; } = Guid.NewGuid();
        public DocumentStatus Status { get; set; } = DocumentStatus.Draft;
        public IContact Owner { get; set; } = new Contact();
        public IEntity Account { get; set; }
        public bool IsApproved { get; set; }
        public bool IsNewRoute { get; set; }
        public DateTime Date { get; set; }
        public string Number { get; set; }
        public Guid TemplateId { get; set; }

        public void ResetApproveState()
        {
            IsApproved = false;
            Status = DocumentStatus.None;
        }
    }

    /// <summary>
    /// Route step of a document; Save puts it among the store's saved steps, Delete takes it out.
    /// </summary>
    public class ApprovalElement : IApprovalElement
    {
        private readonly ApprovalStore _store;

        public ApprovalElement(ApprovalStore store, Document document)
        {
            _store = store;
            Document = document;
        }

        public Document Document { get; }
        public Guid Id { get; } = Guid.NewGuid();
        public NodeType Type => NodeType.Action;
        public IList<ITransition> Inputs { get; } = new List<ITransition>();
        public IList<ITransition> Outputs { get; } = new List<ITransition>();
        public int Index { get; set; }
        public IContact Contact { get; set; } = new Contact();
        public IContact Substituted { get; set; }
        public IGroup Group { get; set; } = new Group();
        public Guid ActivityCategoryId { get; set; }
        public IRole Role { get; set; } = new Role();
        public int Duration { get; set; }
        public int Days { get; set; }
        public int Cycle { get; set; }
        public string Title { get; set; }
        public bool IsTemplateRoute { get; set; } = true;
        public ApprovalStatus Status { get; set; }
        public ElementType ElementType { get; set; }
        public string Comment { get; set; }
        public DateTime Deadline { get; set; }
        public DateTime FactDate { get; set; }
        public bool IsProcess { get; set; }
        public Guid ProcessUId { get; set; }
        public bool WaitAllBeforeStop { get; set; }
        public string BlockId { get; set; }
        public string ElementId { get; set; }
        public bool WaitAllGroupMembers { get; set; }

        public void Save()
        {
            if(!_store.Steps.Contains(this))
                _store.Steps.Add(this);
        }

        public void Delete()
        {
            _store.Steps.Remove(this);
        }
    }

    /// <summary>
    /// Task of a route step, or a rework task of the document's owner when ApprovalElement is null.
    /// </summary>
    public class Activity : Entity, IActivity
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IApprovalElement ApprovalElement { get; set; }
        public IDocument Document { get; set; }
        public IContact Owner { get; set; }
        public string Result { get; set; }
        public string Comment { get; set; }
        public ActivityStatus Status { get; set; } = ActivityStatus.Todo;
        public Guid StatusId { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsOpen => Status != ActivityStatus.Completed;
    }
}
