/*
 * The join or split point of parallel branches; the engine checks its inputs to decide when the
 * route moves past it.
 */
using System.Collections.Generic;

namespace Talneren.Approval
{
    public class LogicalElement : ILogicalElement
    {
        public LogicalElement()
        {
            Type = NodeType.Logical;
        }

        public IList<ITransition> Inputs { get; } = new List<ITransition>();

        public IList<ITransition> Outputs { get; } = new List<ITransition>();

        public NodeType Type { get; }
    }
}
