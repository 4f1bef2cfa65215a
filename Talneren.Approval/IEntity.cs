/*
 * Gives every route record an identifier.
 */
using System;

namespace Talneren.Approval
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}
