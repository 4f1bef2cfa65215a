namespace Talneren.Approval
{
    /// <summary>
    /// Group of contacts that a route step can be assigned to.
    /// </summary>
    public interface IGroup : IEntity
    {
    }
}
