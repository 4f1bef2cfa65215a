/*
 * A directed edge between two route nodes; LinkNodes is how the graph gets built.
 */
namespace Talneren.Approval
{
    public class Transition : ITransition
    {
        public Transition(INode start, INode end)
        {
            Start = start;
            End = end;
        }

        public INode Start { get; }
        public INode End { get; }

        /// <summary>
        /// Adds the new edge to the start's outputs and to the end's inputs, so the graph can be
        /// walked in both directions; the constructor alone links neither node.
        /// </summary>
        public static ITransition LinkNodes(INode start, INode end)
        {
            var transition = new Transition(start, end);

            start.Outputs.Add(transition);
            end.Inputs.Add(transition);
            return transition;
        }
    }
}
