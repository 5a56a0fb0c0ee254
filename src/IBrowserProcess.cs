/*
 * Describes a running browser process that can be asked to close or be terminated, and a source
 * that snapshots processes by name.
 */
using System;
using System.Collections.Generic;

namespace JALLAZO.Core;

public interface IBrowserProcess : IDisposable
{
    string Name { get; }
    int Id { get; }
    int? SessionId { get; }
    string? UserSid { get; }
    bool HasExited { get; }
    bool RequestClose();
    void Terminate();
}

public interface IBrowserProcessSource
{
    IReadOnlyList<IBrowserProcess> Snapshot(IReadOnlyCollection<string> names);
}
