/*
 * A directed edge of the route graph, from its Start node to its End node.
 */
namespace Talneren.Approval
{
    public interface ITransition
    {
        INode Start { get; }
        INode End { get; }
    }
}
