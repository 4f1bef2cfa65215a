namespace Talneren.Approval
{
    /// <summary>
    /// Person who answers route steps or owns a document.
    /// </summary>
    public interface IContact : IEntity
    {
    }
}
