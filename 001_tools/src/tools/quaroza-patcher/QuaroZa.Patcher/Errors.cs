namespace QuaroZa.Patcher;

/// <summary>Why an update could not continue.</summary>
public enum PatchErrorKind { Network, Server, Corrupt, DiskFull, InUse, Io, Rejected }

/// <summary>A named failure: a kind plus the one message that says what happened and what to do.</summary>
public sealed class PatchException(PatchErrorKind kind, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public PatchErrorKind Kind { get; } = kind;
    /// <summary>Drive whose free space ran out.</summary>
    public string? Drive { get; init; }
    public long NeedBytes { get; init; }
    public long FreeBytes { get; init; }
}

/// <summary>Aborts the swap partway through.</summary>
public sealed class SimulatedCrashException() : Exception("simulated crash during the swap");
