/*
 * Immutable event data holding a path, a name, a process id and whether the process was
 * terminated.
 */
namespace FreeAppLock.App.Models;

public sealed class BlockedAttemptEventArgs(string path, string name, int processId, bool terminated) : EventArgs
{
    public string Path { get; } = path;
    public string Name { get; } = name;
    public int ProcessId { get; } = processId;
    public bool Terminated { get; } = terminated;
}
