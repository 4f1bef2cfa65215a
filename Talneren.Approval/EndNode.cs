/*
 * Marks the end of an approval route; a transition into it is what makes a step the last one.
 */
using System.Collections.Generic;

namespace Talneren.Approval
{
    public class EndNode : INode
    {
        public EndNode()
        {
            Type = NodeType.End;
        }

        public IList<ITransition> Inputs { get; } = new List<ITransition>();

        public IList<ITransition> Outputs { get; } = new List<ITransition>();

        public NodeType Type { get; }
    }
}
