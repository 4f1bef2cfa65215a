/*
 * A node of the route graph, linked to others through incoming and outgoing transitions.
 */
using System.Collections.Generic;

namespace Talneren.Approval
{
    public interface INode
    {
        NodeType Type { get; }
        IList<ITransition> Inputs { get; }
        IList<ITransition> Outputs { get; }
    }
}
