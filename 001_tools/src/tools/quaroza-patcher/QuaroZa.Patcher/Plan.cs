using System.Collections.Generic;
using System.Linq;

namespace QuaroZa.Patcher;

/// <summary>
/// A computed patch to <see cref="Target"/>.
/// </summary>
public sealed class PatchPlan
{
    /// <summary>The version the client will be on after applying this plan.</summary>
    public required ReleaseManifest Target { get; init; }

    /// <summary>Files to be placed.</summary>
    public required List<ManifestFile> ToPlace { get; init; }

    /// <summary>Paths to remove.</summary>
    public required List<string> ToDelete { get; init; }

    /// <summary>
    /// The kind of patch this plan describes.
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>How many bytes are downloaded for this plan.</summary>
    public long DownloadBytes { get; set; }

    /// <summary>Bytes that will be written locally.</summary>
    public long PlaceBytes => ToPlace.Sum(f => f.Size);

    /// <summary>
    /// Counts entries, not bytes: a plan placing only zero-size files still has work to do.
    /// DownloadBytes, Kind and Target play no part in the check.
    /// </summary>
    public bool NothingToDo => ToPlace.Count == 0 && ToDelete.Count == 0;
}
