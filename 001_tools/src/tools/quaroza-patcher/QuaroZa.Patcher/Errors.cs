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

/// <summary>A piece whose bytes are not what the manifest says; it is fetched again from scratch.</summary>
public sealed class BlobCorruptException(string message) : Exception(message);

/// <summary>A download that broke off in a way that is worth trying again.</summary>
public sealed class TransientDownloadException(string message) : Exception(message);

/// <summary>The server answered a piece with an error status.</summary>
public sealed class HttpStatusException(int status) : Exception($"the server answered {status}")
{
    public int Status { get; } = status;
}
