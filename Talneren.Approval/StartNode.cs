/*
 * Entry node of a route; the steps it links to open first when a route starts.
 */
using System.Collections.Generic;

namespace Talneren.Approval
{
    public class StartNode : INode
    {
        public StartNode()
        {
            Type = NodeType.Start;
        }

        public IList<ITransition> Inputs { get; } = new List<ITransition>();

        public IList<ITransition> Outputs { get; } = new List<ITransition>();

        public NodeType Type { get; }
    }
}
