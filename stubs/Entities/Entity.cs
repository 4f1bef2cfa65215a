// Stand-in for the platform's entity base class, which the platform that hosts the approval
// engine provides; the engine only passes entities on, so the class holds no members.
namespace BPMSoft.Core.Entities
{
    public class Entity
    {
    }
}
