namespace Talneren.Approval
{
    /// <summary>
    /// Role whose holders a route step can be assigned to.
    /// </summary>
    public interface IRole : IEntity
    {
    }
}
