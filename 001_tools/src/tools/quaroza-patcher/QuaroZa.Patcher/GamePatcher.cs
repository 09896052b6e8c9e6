namespace QuaroZa.Patcher
{
    using System.Buffers;
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using System.Text.Json;
    using ZstdSharp;

    /// <summary>
    /// Moves an installation from whatever it holds to the version the build server publishes,
    /// using the files already on disk as the cache.
    /// </summary>
    public sealed class GamePatcher
    {
        private readonly Installation _inst;
        private readonly Uri _pcBase;
        private readonly HttpClient _http;
        private readonly Action<string> _log;

        public GamePatcher(Installation inst, Uri pcBase, HttpClient http, Action<string>? log = null)
        {
            _inst = inst;
            // Without a trailing slash, resolving f.Blob against this base would drop the last
            // path segment, so every piece URL depends on this.
            _pcBase = ReleaseFeed.EnsureSlash(pcBase);
            _http = http;
            _log = log ?? (_ => { });
        }

        public PatchStats Stats { get; } = new();
        public ProgressCounter Progress { get; } = new();

        /// <summary>For tests only: throw after this many places, without touching the journal.</summary>
        public int? CrashAfterMoves { get; set; }

        /// <summary>
        /// The caller owns the returned client; the patcher only borrows it.
        /// </summary>
        public static HttpClient CreateHttpClient(string userAgent)
        {
            var handler = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.None,
                ConnectTimeout = TimeSpan.FromSeconds(15),
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                MaxConnectionsPerServer = 8,
            };
            // There is no whole-request timeout because a large piece can take longer than any
            // fixed limit; DownloadAsync enforces a per-read stall timeout instead.
            var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
            return client;
        }

        /// <summary>
        /// Finishes a swap that was in progress when the launcher died. Returns false if there was
        /// nothing to finish.
        /// </summary>
        public bool Recover()
        {
            var journal = _inst.LoadJournal();
            if (journal is null)
            {
                return false;
            }

            _log($"recovering an unfinished swap to {journal.Target.Version} ({journal.Ops.Count} files)");
            ApplyJournal(journal, null);
            return true;
        }

        /// <summary>
        /// Decides what has to change, without downloading anything.
        /// </summary>
        public async Task<PatchPlan> PlanAsync(ReleaseManifest target, bool fullVerify, CancellationToken ct)
        {
            var installed = _inst.LoadInstalled();
            // fullVerify wins, so a repair is reported as "repair" even when nothing is recorded
            // as installed.
            var kind = fullVerify ? "repair" : installed is null ? "install" : "update";

            var toPlace = new List<ManifestFile>();

            ct.ThrowIfCancellationRequested();
            await Task.Run(() =>
            {
                var needHash = new List<(ManifestFile File, FileInfo Info)>();
                foreach (var f in target.Files)
                {
                    var info = new FileInfo(_inst.FullPath(f.Path));

                    // Wrong size on disk is definitely wrong; no hashing needed to know.
                    if (!info.Exists || info.Length != f.Size)
                    {
                        toPlace.Add(f);
                        continue;
                    }

                    // A full verify ignores the hash cache, so every file of the right size is
                    // hashed again.
                    var cached = fullVerify ? null : _inst.Cache.Lookup(f.Path, info);
                    if (cached is null)
                    {
                        needHash.Add((f, info));
                    }
                    else if (!string.Equals(cached, f.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        toPlace.Add(f);
                    }
                }

                // Only files that really get hashed count toward the Checking bar; the
                // size-mismatched and cache-hit files were settled above.
                Progress.Start(PatchPhase.Checking, needHash.Sum(w => w.Info.Length), needHash.Count);
                var bad = new ConcurrentBag<ManifestFile>();
                Parallel.ForEach(
                    needHash,
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
                        CancellationToken = ct,
                    },
                    w =>
                    {
                        string hash;
                        try
                        {
                            hash = Files.Sha256Of(w.Info.FullName, n => Progress.Add(n), ct);
                        }
                        catch (IOException)
                        {
                            bad.Add(w.File); // unreadable now; let the download replace it
                            return;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            bad.Add(w.File);
                            return;
                        }

                        // The real hash is cached even when it doesn't match, so the next plan can
                        // decide from the cache without reading the file again.
                        _inst.Cache.Set(w.File.Path, w.Info, hash);
                        if (!string.Equals(hash, w.File.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            bad.Add(w.File);
                        }
                        Progress.FileDone();
                    });
                // Results are gathered in a ConcurrentBag and merged only after the loop, because
                // toPlace is a plain List.
                toPlace.AddRange(bad);
                _inst.Cache.Save();
            }, ct);

            // Case-insensitive, so a file whose recorded path differs only in case from a target
            // path is kept, not deleted.
            var keep = new HashSet<string>(target.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            var toDelete = (installed?.Files.Select(f => f.Path) ?? [])
                .Where(p => !keep.Contains(p))
                .Where(p => File.Exists(SafeFull(p)))
                .ToList();

            var plan = new PatchPlan
            {
                Target = target,
                ToPlace = toPlace,
                ToDelete = toDelete,
                Kind = kind,
            };
            // Only what isn't already in staging counts as still to download.
            plan.DownloadBytes = RemainingDownload(plan);
            Progress.Finish();

            _log($"plan {kind} -> {target.Version} (seq {target.Seq}): {toPlace.Count} files to place ({plan.PlaceBytes:N0} B), {plan.DownloadBytes:N0} B to download, {toDelete.Count} to delete");
            return plan;
        }

        /// <summary>
        /// Returns "" instead of throwing for a path FullPath won't accept.
        /// </summary>
        private string SafeFull(string rel)
        {
            try { return _inst.FullPath(rel); }
            catch (ArgumentException) { return ""; }
        }

        /// <summary>
        /// Bytes of download this plan still needs, counting pieces already sitting in staging and
        /// any .part an interrupted run left behind. So an install that was streamed earlier shows near 0.
        /// </summary>
        private long RemainingDownload(PatchPlan plan)
        {
            long total = 0;
            foreach (var f in Unique(plan.ToPlace))
            {
                if (!IsStaged(f))
                {
                    var part = new FileInfo(PartPath(f));
                    // For example, a piece with a CSize of 10 MB and a 4 MB .part counts 6 MB; a
                    // .part longer than the piece counts as 0 left.
                    total += f.CSize - (part.Exists ? Math.Min(part.Length, f.CSize) : 0);
                }
            }
            return total;
        }

        /// <summary>One entry per distinct piece, because identical files share one piece.</summary>
        private static IEnumerable<ManifestFile> Unique(IEnumerable<ManifestFile> files) =>
            files.GroupBy(f => f.Sha256, StringComparer.OrdinalIgnoreCase).Select(g => g.First());

        private string StagedPath(ManifestFile f) => Path.Combine(_inst.StagingDir, f.Sha256);
        private string PartPath(ManifestFile f) => Path.Combine(_inst.StagingDir, f.Sha256 + ".part");

        private bool IsStaged(ManifestFile f)
        {
            var info = new FileInfo(StagedPath(f));
            // A staged file is the unpacked copy, so its length is compared with Size, not with
            // CSize.
            return info.Exists && info.Length == f.Size;
        }

        /// <summary>
        /// Downloads and installs the plan. After this returns, the reported version is the new one.
        /// </summary>
        public async Task ApplyAsync(PatchPlan plan, PatchOptions opt, CancellationToken ct)
        {
            // An empty plan never writes a journal or a pending marker and never touches staging.
            if (plan.NothingToDo)
            {
                // Seq moved but the bytes didn't; keep both in step without touching the game.
                if (_inst.LoadInstalled()?.Seq != plan.Target.Seq)
                {
                    _inst.WriteInstalled(plan.Target);
                }
                _inst.ClearPending();
                return;
            }

            _inst.EnsureStateDir();
            Directory.CreateDirectory(_inst.StagingDir);
            // The pending marker is written before any download, so an interrupted run still
            // records which version it was heading for.
            _inst.WritePending(new PendingInfo
            {
                Seq = plan.Target.Seq, Version = plan.Target.Version, Kind = plan.Kind,
            });

            // Resume whatever a killed run left in staging. Anything bigger than its piece is a
            // fluke and starts over; whether bytes kept are still the right ones is for the hash.
            var missing = new List<ManifestFile>();
            foreach (var f in Unique(plan.ToPlace))
            {
                if (IsStaged(f))
                {
                    Stats.Reused();
                    continue;
                }

                var part = new FileInfo(PartPath(f));
                if (part.Exists && part.Length > f.CSize)
                {
                    part.Delete(); // longer than its piece is a fluke, not a resume
                }
                missing.Add(f);
            }

            // The total counts the whole of every missing piece and the bytes already here are
            // added at once, so the bar picks up where the last run left off.
            long total = missing.Sum(f => f.CSize);
            // Runs after the oversized .part files above are deleted, so those files count 0 here.
            long resumed = missing.Sum(f =>
            {
                var part = new FileInfo(PartPath(f));
                return part.Exists ? part.Length : 0;
            });
            // Only the bytes not yet on disk count toward the space check.
            CheckSpace(missing, total - resumed);

            Progress.Start(PatchPhase.Downloading, total, missing.Count);
            Progress.Add(resumed);
            Stats.Resumed(resumed);
            _log($"downloading {missing.Count} pieces, {total:N0} B ({resumed:N0} B already here)");

            await Parallel.ForEachAsync(
                missing.OrderByDescending(f => f.CSize),
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, opt.Parallel), CancellationToken = ct },
                async (f, token) => await FetchAsync(f, opt, token).ConfigureAwait(false)).ConfigureAwait(false);

            // This catches a cancel that arrives after the last piece finished, so no journal is
            // written for a cancelled run.
            ct.ThrowIfCancellationRequested();

            // Past this line the journal holds the only authoritative record of what's being
            // installed, so everything above it is safe to throw away at any time.
            var journal = new Journal
            {
                Target = plan.Target,
                Ops = plan.ToPlace.Select(f => new JournalOp { Path = f.Path, Sha256 = f.Sha256, Size = f.Size }).ToList(),
                Deletes = [.. plan.ToDelete],
            };
            _inst.WriteJournal(journal);

            // Once the journal exists the swap runs to the end and ignores cancellation; stopping
            // halfway would leave a mixed installation until Recover runs.
            await Task.Run(() => ApplyJournal(journal, Progress), CancellationToken.None).ConfigureAwait(false);

            Progress.Finish();
            _log($"{plan.Kind} to {plan.Target.Version} done: {Stats}");
        }

        private void CheckSpace(List<ManifestFile> needed, long stillToDownload)
        {
            // Room for what is still to download, the unpacked files and a margin on top.
            long headroom = stillToDownload + needed.Sum(f => f.Size) + (64L << 20);
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(_inst.Root)!);
                // A drive that isn't ready skips the check, and the writes report any real
                // shortage.
                if (drive.IsReady && drive.AvailableFreeSpace < headroom)
                {
                    throw new PatchException(PatchErrorKind.DiskFull, "Not enough disk space")
                    {
                        Drive = drive.Name.TrimEnd('\\'),
                        NeedBytes = headroom,
                        FreeBytes = drive.AvailableFreeSpace,
                    };
                }
            }
            catch (ArgumentException)
            {
                // unusual path; let the write fail with a real error instead
            }
        }

        // =========================================================== download

        private async Task FetchAsync(ManifestFile f, PatchOptions opt, CancellationToken ct)
        {
            var part = PartPath(f);
            var staged = StagedPath(f);
            var tmp = staged + ".tmp";
            var url = new Uri(_pcBase, f.Blob);

            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // The order matters: the piece unpacks into .tmp and only a fully verified
                    // copy is renamed to its staged name, so IsStaged never sees half a file.
                    await DownloadAsync(url, part, f.CSize, opt, ct).ConfigureAwait(false);
                    await Task.Run(() => DecodeAndVerify(f, part, tmp), ct).ConfigureAwait(false);
                    File.Move(tmp, staged, overwrite: true);
                    // If the process dies before this delete, the staged copy already counts and
                    // the leftover .part is ignored.
                    Files.TryDelete(part);
                    Stats.Blob();
                    return;
                }
                catch (Exception ex) when (IsTransient(ex) || ex is BlobCorruptException)
                {
                    if (ex is BlobCorruptException)
                    {
                        // Corrupt bytes can't be resumed, so the piece starts over.
                        Progress.Add(-(File.Exists(part) ? new FileInfo(part).Length : 0));
                        Files.TryDelete(part);
                        Files.TryDelete(tmp);
                    }
                    // Attempts counts the first try too, so a value of 1 or less never retries.
                    if (attempt >= opt.Attempts)
                    {
                        throw Classify(ex);
                    }
                    Progress.Note($"Retrying ({attempt + 1} of {opt.Attempts})");
                    Stats.Retry();
                    // The back-off doubles from 350 ms through 700, 1400, 2800 and 5600 ms, then
                    // stays at 11200 ms.
                    await Task.Delay(TimeSpan.FromMilliseconds(350L << Math.Min(attempt - 1, 5)), ct)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not (OperationCanceledException or PatchException))
                {
                    throw Classify(ex); // not worth another try, but still a named failure
                }
            }
        }

        private async Task DownloadAsync(Uri url, string part, long expected, PatchOptions opt, CancellationToken ct)
        {
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;

            // A full-length .part is finished from an earlier run; the hash check after this
            // decides whether its bytes are any good.
            if (have == expected && expected > 0)
            {
                return;
            }

            // A zero-byte piece has no bytes to stream, so it is written instead of fetched.
            if (expected == 0)
            {
                await File.WriteAllBytesAsync(part, [], ct).ConfigureAwait(false);
                return;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0)
            {
                // An open-ended range, "bytes=have-", asks for the rest of the piece.
                request.Headers.Range = new RangeHeaderValue(have, null);
            }

            // The linked source also carries the stall timeout; ct tells it apart from the user
            // cancelling.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(opt.StallTimeout);

            HttpResponseMessage response;
            try
            {
                response = await _http
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A TimeoutException counts as transient in IsTransient, so a silent server gets
                // retried.
                throw new TimeoutException("The server didn't answer");
            }

            using (response)
            {
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // The server no longer has this piece the way we asked; restart it.
                    Files.TryDelete(part);
                    // The bar is moved back by the bytes it had credited for this .part.
                    Progress.Add(-have);
                    throw new TransientDownloadException("range not satisfiable, starting the piece over");
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpStatusException((int)response.StatusCode);
                }

                // A resume is trusted only if the reply is 206 and starts exactly at our offset; a
                // 200 carries the whole body, which must not be appended after bytes already kept.
                bool resumed = have > 0
                    && response.StatusCode == HttpStatusCode.PartialContent
                    && response.Content.Headers.ContentRange?.From == have;

                if (have > 0 && !resumed)
                {
                    // Something on the path dropped the Range header.
                    Progress.Add(-have);
                    // FileMode.Create below truncates the .part, so the count restarts from zero.
                    have = 0;
                }
                if (resumed)
                {
                    Stats.RangeResume();
                }

                await using (var net = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false))
                {
                    await using var file = new FileStream(
                        part, resumed ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, bufferSize: 64 * 1024, useAsync: true);

                    var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
                    try
                    {
                        while (true)
                        {
                            // Resetting the timer before each read makes StallTimeout a limit on
                            // silence, not on the length of the whole download.
                            deadline.CancelAfter(opt.StallTimeout); // a live stream pushes this forward
                            int n;
                            try
                            {
                                n = await net.ReadAsync(buffer.AsMemory(0, 64 * 1024), deadline.Token)
                                    .ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                            {
                                throw new TimeoutException("The download stalled");
                            }
                            if (n == 0)
                            {
                                break;
                            }
                            // Checked before writing, so a .part never grows past CSize.
                            if (have + n > expected)
                            {
                                throw new BlobCorruptException("longer than the manifest says");
                            }

                            // The rate limiter is waited on before each write, so throttling holds
                            // back the disk writes as well as the network reads.
                            await opt.Limiter.WaitAsync(n, ct).ConfigureAwait(false);
                            await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                            have += n;
                            Progress.Add(n);
                            Stats.Downloaded(n);
                        }
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(buffer);
                    }
                }
            }

            // A short body is transient; the bytes kept let the next attempt resume with a Range
            // request.
            if (have != expected)
            {
                throw new TransientDownloadException(
                    $"the connection closed early ({have:N0} of {expected:N0} B)");
            }
        }

        private static bool IsTransient(Exception e) => e switch
        {
            HttpStatusException s => s.Status is >= 500 or 429 or 408,
            HttpRequestException => true,
            TimeoutException => true,
            TransientDownloadException => true,
            IOException io => !Files.IsDiskFull(io) && io.InnerException is System.Net.Sockets.SocketException,
            _ => false,
        };

        private static PatchException Classify(Exception e) => e switch
        {
            PatchException p => p,
            BlobCorruptException => new PatchException(PatchErrorKind.Corrupt, $"A download kept arriving damaged ({e.Message})", e),
            HttpStatusException s => new PatchException(PatchErrorKind.Server, $"The download server answered {s.Status}", e),
            HttpRequestException or TimeoutException or TransientDownloadException
                => new PatchException(PatchErrorKind.Network, e.Message, e),
            IOException io when Files.IsDiskFull(io) => new PatchException(PatchErrorKind.DiskFull, "The disk is full", e),
            IOException io when io.InnerException is System.Net.Sockets.SocketException
                => new PatchException(PatchErrorKind.Network, e.Message, e),
            UnauthorizedAccessException => new PatchException(PatchErrorKind.Io,
                "Windows won't let the launcher write to the game folder", e),
            _ => new PatchException(PatchErrorKind.Io, e.Message, e),
        };

        // =========================================================== apply

        /// <summary>
        /// Idempotent: run it once or ten times from wherever the last run died, the installation
        /// ends up as the journal says.
        /// </summary>
        public void ApplyJournal(Journal j, ProgressCounter? progress)
        {
            // Progress here counts files placed or deleted, so the same number serves as both the
            // unit total and the file total.
            progress?.Start(PatchPhase.Installing, j.Ops.Count + j.Deletes.Count, j.Ops.Count + j.Deletes.Count);
            int moved = 0;

            // One staging file can back many places. All but the last get a copy and the last gets
            // the file moved in; a restart groups the ops into the same order.
            foreach (var g in j.Ops.GroupBy(o => o.Sha256, StringComparer.OrdinalIgnoreCase))
            {
                var staged = Path.Combine(_inst.StagingDir, g.Key.ToLowerInvariant());
                var list = g.ToList();

                for (int i = 0; i < list.Count; i++)
                {
                    var op = list[i];
                    string dst = _inst.FullPath(op.Path);

                    if (!File.Exists(staged))
                    {
                        // With the staged original gone, the last place of the group already took
                        // it; a place of the right length counts as done.
                        if (File.Exists(dst) && new FileInfo(dst) is var placed && placed.Length == op.Size)
                        {
                            progress?.Add(1);
                            progress?.FileDone();
                            continue;
                        }
                        // Neither the staged copy nor a placed file of the right length exists, so
                        // there is nothing to place from.
                        throw new PatchException(PatchErrorKind.Io, $"The downloaded copy of {op.Path} is missing");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);

                    // Whatever is in place is overwritten; the hash cache entry for the placed copy
                    // is written afterwards.
                    bool last = i == list.Count - 1;
                    Retry(dst, () =>
                    {
                        if (File.Exists(dst))
                        {
                            // Clears attributes such as read-only, which would make the overwrite
                            // fail.
                            File.SetAttributes(dst, FileAttributes.Normal);
                        }
                        if (last)
                        {
                            File.Move(staged, dst, overwrite: true);
                        }
                        else
                        {
                            File.Copy(staged, dst, overwrite: true);
                        }
                    });
                    // The cache entry records the placed file's own FileInfo, so the next plan
                    // finds a hit without hashing.
                    _inst.Cache.Set(op.Path, new FileInfo(dst), op.Sha256);
                    progress?.Add(1);
                    progress?.FileDone();

                    // Only places made in this run count toward the limit; places skipped as
                    // already done don't.
                    if (CrashAfterMoves is int limit && ++moved >= limit)
                    {
                        _inst.Cache.Save();
                        throw new SimulatedCrashException(); // the hook tests use to pretend the power went out
                    }
                }
            }

            foreach (var rel in j.Deletes)
            {
                string dst;
                // A path FullPath rejects is skipped, not deleted.
                try { dst = _inst.FullPath(rel); } catch (ArgumentException) { continue; }
                try
                {
                    if (File.Exists(dst))
                    {
                        File.SetAttributes(dst, FileAttributes.Normal);
                        File.Delete(dst);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log($"couldn't delete {rel}: {ex.Message}");
                }
                // Empty folders are pruned even when the delete failed.
                Files.PruneEmptyDirs(Path.GetDirectoryName(dst), _inst.Root);
                _inst.Cache.Forget(rel);
                progress?.Add(1);
                progress?.FileDone();
            }

            // The installed record is written before the journal is deleted; a crash in between
            // only replays the journal, which changes nothing by then.
            _inst.WriteInstalled(j.Target);
            _inst.Cache.KeepOnly(j.Target.Files.Select(f => f.Path));
            _inst.Cache.Save();
            _inst.DeleteJournal();
            _inst.ClearPending();
            // Staging is cleared last, after the journal is gone, so a replay never finds its
            // staged copies missing.
            _inst.CleanStaging();
        }

        /// <summary>
        /// Filesystems lag behind handle closes, so a move right after reading a file sometimes
        /// fails once and works a beat later. Only that case retries; anything else propagates so
        /// the caller can report it instead of hanging.
        /// </summary>
        internal static void Retry(string path, Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException ex) when (Files.IsDiskFull(ex))
                {
                    throw new PatchException(PatchErrorKind.DiskFull, "The disk is full", ex);
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 6)
                {
                    // Waits of 250, 500, 750, 1000 and 1250 ms, about 3.75 s in all; the sixth
                    // failure is reported as the file being in use.
                    Thread.Sleep(250 * attempt);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw new PatchException(PatchErrorKind.InUse, $"{Path.GetFileName(path)} is in use", ex);
                }
            }
        }

        // =========================================================== per-file checks

        private static void DecodeAndVerify(ManifestFile f, string part, string tmp)
        {
            try
            {
                using var compressed = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read,
                    bufferSize: 64 * 1024, FileOptions.SequentialScan);
                // Checks the stored length before unpacking, so a short or padded .part fails
                // without spending time on it.
                if (compressed.Length != f.CSize)
                {
                    throw new BlobCorruptException($"{compressed.Length:N0} B, expected {f.CSize:N0}");
                }

                Stream source = f.Enc == Encodings.Zstd ? new DecompressionStream(compressed, 128 * 1024, false, true) : compressed;
                using (source)
                using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = ArrayPool<byte>.Shared.Rent(1 << 20);
                    long total = 0;
                    try
                    {
                        int n;
                        while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            total += n;
                            // Stops as soon as the output passes Size, without unpacking the rest
                            // of an oversized piece.
                            if (total > f.Size)
                            {
                                throw new BlobCorruptException("unpacks larger than the manifest says");
                            }
                            hash.AppendData(buffer, 0, n);
                            output.Write(buffer, 0, n);
                        }
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(buffer);
                    }
                    // Flushed to disk before the rename into staging and the journal that later
                    // relies on it.
                    output.Flush(flushToDisk: true);

                    string got = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                    // Both the length and the hash must match, not just one of them.
                    if (total != f.Size || got != f.Sha256)
                    {
                        throw new BlobCorruptException("hash mismatch");
                    }
                }
            }
            catch (ZstdException ex)
            {
                // A piece that won't unpack is a corrupt download.
                throw new BlobCorruptException("can't unpack: " + ex.Message);
            }
        }
    }
}
