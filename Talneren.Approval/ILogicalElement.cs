namespace Talneren.Approval
{
    /// <summary>
    /// Join node of a parallel block.
    /// </summary>
    public interface ILogicalElement : INode
    {
    }
}
