using System;

namespace QuaroZa.Patcher;

/// <summary>
/// Tuning knobs for the patcher:
/// parallelism, per-file attempts, stall detection, and the outbound rate cap.
/// </summary>
public sealed class PatchOptions
{
    /// <summary>
    /// Defaults: four files in parallel, five attempts each, stall after thirty seconds.
    /// </summary>
    public int Parallel { get; set; } = 4;
    public int Attempts { get; set; } = 5;
    public TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public RateLimiter Limiter { get; set; } = new();
}
