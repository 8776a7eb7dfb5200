/*
 * Describes a session participant with an id, a name, a sender flag and an opaque tag, and signals
 * changes to the sender flag.
 */
using System;

namespace NProtocol
{
    public interface ISessionMember
    {
        Guid Id { get; set; }
        string Name { get; set; }
        bool IsSender { get; set; }
        object Tag { get; set; }

        event EventHandler IsSenderChanged;
    }
}
