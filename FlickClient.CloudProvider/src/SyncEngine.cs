/*
 * Keeps a local Windows sync root mirrored against the server's groups, folders and files, with
 * one background loop doing all work under a single gate. Each pass records finished download
 * counts, drops queued replacements that Windows already reports in sync, polls the remote
 * inventory at least every 30 seconds, scans the local tree when the watcher flagged a change or
 * five minutes have passed, and then sends up to ten uploads. All durable state lives in one
 * WorkspaceState. Save writes it through the store and keeps the returned copy as a snapshot,
 * which the lease loop, the free-space pass and the UI read without the gate. Public commands such
 * as import, retry, stop and reconnect take the same gate, change state, save and wake the loop.
 * StartAsync must run first, and StopAsync waits for both loops before closing the store.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text.Json;
using FlickClient.Core.Api;
using FlickClient.Core.Api.Models;
using FlickClient.Core.Config;
using FlickClient.Core.Sync;

namespace FlickClient.CloudProvider;

/// <summary>
/// Keeps a Windows sync root aligned with the shared Flick group/folder/file
/// hierarchy. The implementation is deliberately conservative: every mutation is
/// verified against a server version and updated again after accepted uploads.
/// </summary>
public sealed class SyncEngine : IDisposable
{
    /// <summary>
    /// Validated tenant key, reused in log lines, the default state path, activity log entries and
    /// the per-tenant recovery folder.
    /// </summary>
    private readonly string _tenant;
    private readonly string _displayName;
    private readonly FlickApiClient _api;
    private readonly Action<string> _log;
    private readonly string _statePath;
    /// <summary>
    /// Key for the Windows sync-root registration; it falls back to the tenant, so both are equal
    /// unless a caller passes another value.
    /// </summary>
    private readonly string _registrationId;
    /// <summary>
    /// Null until StartAsync loads state and again after StopAsync; Save dereferences it, so any
    /// Save outside that window throws.
    /// </summary>
    private WorkspaceStateStore? _store;
    /// <summary>
    /// Single-permit gate that serialises each loop pass with every public command that reads or
    /// mutates _state; the Paused setter and Stop do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards Save and AddTraffic so the snapshot swap, ignored-index rebuild and traffic counters
    /// are never torn by concurrent callers.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Live, mutable state that is changed only under the gate; it is never handed out directly.
    /// </summary>
    private WorkspaceState _state = new();
    /// <summary>
    /// Last state returned by the store's Save, replaced as a whole on each save, so gate-free
    /// readers always see one consistent saved view.
    /// </summary>
    private WorkspaceState _snapshot = new();
    private CloudSyncEngine? _cloud;
    /// <summary>
    /// _cts cancels both background loops; _uploadCts exists only while one upload runs and
    /// _importCts only during ImportAsync, so Pause and Stop can cancel just the current transfer.
    /// </summary>
    private CancellationTokenSource? _cts, _uploadCts, _importCts;
    private Task? _loop, _leaseLoop;
    private FileSystemWatcher? _watcher;
    private DateTime _lastScan;
    /// <summary>
    /// Counter rather than a flag, so overlapping stop, clear and reconnect calls each hold the
    /// queue loop back until the last one finishes.
    /// </summary>
    private int _queueStopRequests;
    /// <summary>
    /// Count of cloud items skipped during the last remote refresh because their names cannot be
    /// used on Windows; it feeds the "Needs attention" status.
    /// </summary>
    private int _incompatibleNames;
    /// <summary>
    /// Set when a pass fails with an unauthorised error; the loop then skips whole passes until
    /// refresh-all, retry or reconnect clears it.
    /// </summary>
    private bool _authenticationBlocked;
    /// <summary>
    /// Set by Stop and never cleared; ImportAsync checks it before and after taking the gate so no
    /// new import starts during shutdown.
    /// </summary>
    private bool _stopping;
    private bool QueueStopRequested => Volatile.Read(ref _queueStopRequests) > 0;
    /// <summary>
    /// Filled by download completion callbacks on arbitrary threads and drained only by the loop
    /// under the gate, so traffic counters and Save stay on one thread. The Id has any "file:"
    /// prefix removed.
    /// </summary>
    private readonly ConcurrentQueue<(long Bytes, string Id, bool Complete)> _downloads = new();
    /// <summary>
    /// Maximum count of one, so any number of Wake calls collapse into a single early tick; the
    /// loop otherwise waits at most five seconds.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    // The watcher sets this on every change so the next tick scans; the
    // five-minute scan remains the safety net.
    private int _scanNeeded = 1;
    /// <summary>
    /// Starts true so the first pass always refreshes folder status.
    /// </summary>
    private bool _folderStatusNeeded = true;
    /// <summary>
    /// Time of the last completed remote refresh; setting it to DateTime.MinValue forces a refresh
    /// on the next pass.
    /// </summary>
    private DateTime _lastRemote;
    private FolderImages? _folderImages;
    private readonly BackgroundRefresh _coverRefresh = new();
    private DateTime _lastCovers;
    /// <summary>
    /// Case-insensitive copy of IgnoredPaths used by IsIgnored; it is rebuilt on every Save and at
    /// the start of each scan, so list edits take effect only after one of those.
    /// </summary>
    private HashSet<string> _ignoredIndex = new(StringComparer.OrdinalIgnoreCase);
    private List<Group> _groups = new();
    /// <summary>
    /// Keyed by the name of an item directly under the root, with the message shown for it; the
    /// first value becomes the status error text.
    /// </summary>
    private readonly Dictionary<string, string> _rootWarnings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// False until one remote refresh succeeds, which makes every pass refresh regardless of the
    /// 30-second timer.
    /// </summary>
    private bool _initialised;
    /// <summary>
    /// Requests a full inventory instead of a delta on the next refresh; cleared only after that
    /// refresh saves.
    /// </summary>
    private bool _forceFullRefresh;
    private int _activeDownloads;
    /// <summary>
    /// The baseline is the persisted DownloadedBytes at start and the session counter grows per
    /// streamed read, so progress survives restarts without counting twice.
    /// </summary>
    private long _sessionDownloadBytes, _downloadBaseline;
    private bool _paused;

    public string Status { get; private set; } = "Connecting";
    public int ActiveDownloads => Volatile.Read(ref _activeDownloads);
    /// <summary>
    /// For example, a baseline of 1,000 bytes plus 250 bytes streamed this session reports 1,250.
    /// </summary>
    public long DownloadProgressBytes => _downloadBaseline + Interlocked.Read(ref _sessionDownloadBytes);
    public SyncActivityLog? ActivityLog { get; set; }
    public event Action? Changed;
    public string? Error { get; private set; }
    public bool Paused
    {
        get => _paused;
        // Pausing cancels only the running upload and unpausing wakes the loop; the loop persists
        // the new flag on its next tick, since this setter does not save.
        set { _paused = value; if (value) _uploadCts?.Cancel(); else Wake(); Changed?.Invoke(); }
    }
    // Per-file progress for the consumer UI; null when idle.
    public long TransferBytes { get; private set; }
    public long TransferTotal { get; private set; }
    public string? TransferName { get; private set; }
    /// <summary>
    /// True while any hydration stream is open, an import is running, or an upload has set
    /// TransferName.
    /// </summary>
    public bool IsTransferring => Volatile.Read(ref _activeDownloads) > 0 || _importCts is not null || TransferName is not null;
    public string RootPath => _state.RootPath;
    public WorkspaceState Snapshot => _snapshot;
    /// <summary>
    /// Returns a copy, so callers never observe the list that a refresh or import replaces.
    /// </summary>
    public IReadOnlyList<Group> Groups => _groups.ToArray();

    public SyncEngine(string tenant, string displayName, FlickApiClient apiClient, Action<string> log, string? statePath = null, string? registrationId = null)
    {
        _tenant = FlickConstants.ValidateTenant(tenant);
        _displayName = displayName;
        _api = apiClient;
        _log = log;
        // Default state location is derived from the validated tenant.
        _statePath = statePath ?? WorkspaceState.StatePath(_tenant);
        _registrationId = registrationId ?? _tenant;
    }

    public async Task StartAsync()
    {
        // A second call after a successful start returns without reloading state.
        if (_cts is not null) return;
        _store = new WorkspaceStateStore(_statePath);
        _state = _store.Load();
        _downloadBaseline = _state.DownloadedBytes;
        _paused = _state.Paused;
        _ignoredIndex = _state.IgnoredPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _state.WorkspaceName ??= _displayName;
        // A serialise-and-deserialise round trip gives a deep copy, so the snapshot is independent
        // of _state before the first Save replaces it.
        _snapshot = JsonSerializer.Deserialize<WorkspaceState>(JsonSerializer.Serialize(_state))!;
        if (string.IsNullOrEmpty(_state.RootPath))
        {
            // Uses an existing registered path, otherwise a default root named from the display
            // name and tenant, for example "Team (acme)".
            _state.RootPath = SyncRootRegistrar.GetRegisteredPath(_registrationId) ?? SyncRootRegistrar.GetSyncRootPath(_displayName + " (" + _tenant + ")");
            Save();
        }
        // A v2 state has no baseline. Existing root files are deliberately
        // treated as ignored local files rather than uploaded or deleted.
        if (!_state.Bootstrapped)
        {
            // Every existing path is stored relative to the root, so later scans skip those
            // subtrees rather than uploading or deleting them.
            if (Directory.Exists(RootPath)) _state.IgnoredPaths.AddRange(Walk(RootPath).Select(p => Path.GetRelativePath(RootPath, p)));
            _state.Bootstrapped = true;
            Save();
        }

        // state.json is the durable placeholder manifest. A v2 file, a
        // missing sync-root registration or an empty root after v3 means the
        // cloud files exist in the manifest but Windows has nothing to open.
        var activeRoot = SyncRootRegistrar.GetRegisteredPath(_registrationId);
        // Only a non-empty manifest needs rebuilding; the root paths are compared in full form and
        // case-insensitively, so a differently written but equal path does not trigger a rebuild.
        if (_state.Items.Count > 0 && (activeRoot is null || !Directory.Exists(RootPath) ||
            !string.Equals(Path.GetFullPath(activeRoot), Path.GetFullPath(RootPath), StringComparison.OrdinalIgnoreCase)))
        {
            _state.RebuildMissingPlaceholders = true;
            Save();
        }

        // The folder must exist before Windows registration and before the cloud engine connects
        // to it.
        Directory.CreateDirectory(RootPath);
        await SyncRootRegistrar.RegisterAsync(_registrationId, _displayName, RootPath);
        // The cloud engine calls back into DownloadFileAsync and DownloadStreamAsync when Windows
        // asks to hydrate a placeholder.
        _cloud = new CloudSyncEngine(RootPath, DownloadFileAsync, DownloadStreamAsync, _log);
        _cloud.Connect();

        // Manual edits must be noticed after the Shell intent is recorded.
        // Windows emits the temporary and rename events too; the state diff
        // later proves whether the Shell write was already classified.
        _watcher = new FileSystemWatcher(RootPath)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024
        };
        // All four change kinds share one handler that only flags a rescan; the scan itself works
        // out what changed.
        _watcher.Changed += LocalChanged;
        _watcher.Created += LocalChanged;
        _watcher.Deleted += LocalChanged;
        _watcher.Renamed += LocalChanged;
        // A watcher error means events may have been lost, so it both flags a full scan and wakes
        // the loop at once.
        _watcher.Error += (_, _) => { Interlocked.Exchange(ref _scanNeeded, 1); Wake(); };
        _watcher.EnableRaisingEvents = true;

        // The loops start last, after state, registration and watcher are in place.
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
        _leaseLoop = Task.Run(() => KeepLeasesAsync(_cts.Token));
    }

    /// <summary>
    /// Each iteration runs at most one pass while not paused or auth-blocked, then waits up to five
    /// seconds or until woken. A failing pass becomes a status and log line and the loop keeps
    /// going; only cancellation of the loop token ends it.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (!Paused && !_authenticationBlocked)
            {
                await _gate.WaitAsync(ct);
                try
                {
                    // Completed hydrations are counted here rather than in the download callback,
                    // so the activity log can name the file from tracked items under the gate.
                    while (_downloads.TryDequeue(out var completed))
                    {
                        AddTraffic(completed.Bytes, false, completed.Complete);
                        Save();
                        if (completed.Complete)
                            ActivityLog?.Log("downloaded", _state.Items.FirstOrDefault(i => i.Id == completed.Id)?.RelativePath ?? "Downloaded file", "file", null, _tenant, completed.Id);
                    }
                    // Runs before the remote refresh so replacement rows that Windows already
                    // shows as synced are gone before they can be flagged as conflicts.
                    ReconcileUnchangedUploads(ct);
                    // Remote state is polled at least every 30 seconds.
                    if (!_initialised || DateTime.UtcNow - _lastRemote > FlickConstants.SyncPollInterval) await RefreshRemoteAsync(ct);
                    // Exchange reads and clears the flag in one step, so a watcher event arriving
                    // during the scan sets it again for the next pass.
                    if (Interlocked.Exchange(ref _scanNeeded, 0) != 0 || DateTime.UtcNow - _lastScan > TimeSpan.FromMinutes(5))
                    {
                        try
                        {
                            await ScanLocalAsync(ct);
                            _lastScan = DateTime.UtcNow;
                        }
                        catch
                        {
                            // A failed scan restores the flag so the next pass retries it instead
                            // of waiting five minutes.
                            Interlocked.Exchange(ref _scanNeeded, 1);
                            throw;
                        }
                        finally { Save(); }
                        // Folder status is refreshed only after a completed scan, because the scan
                        // may have queued or removed work.
                        _folderStatusNeeded = true;
                    }
                    await ProcessQueueAsync(ct);
                    if (_folderStatusNeeded) { RefreshFolderStatus(ct); _folderStatusNeeded = false; }
                    // Rows waiting to retry are not counted, so two rows backing off after a
                    // network error with no other problem report "Queued" rather than "Needs
                    // attention".
                    var actionable = _state.Uploads.Count(u => u.Error is not null && !u.Cancelled && u.Status != "Waiting to retry");
                    SetStatus(actionable > 0 || _rootWarnings.Count > 0 || _incompatibleNames > 0 ? "Needs attention" : _state.Uploads.Any(u => !u.Cancelled) ? "Queued" : "Up to date",
                        _rootWarnings.Values.FirstOrDefault() ?? (_incompatibleNames > 0
                            ? $"{_incompatibleNames:N0} cloud files or folders have names Windows cannot use. Rename them on Flick. Other items continue syncing." : null));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // Unauthorised errors map to "Sign-in needed", transient ones to "Offline" and
                    // anything else to "Needs attention".
                    var status = ex is Core.Auth.UnauthorizedException || (ex as FlickApiException)?.StatusCode == HttpStatusCode.Unauthorized ? "Sign-in needed"
                        : UploadRetryPolicy.IsTransient(ex) ? "Offline" : "Needs attention";
                    // Only the sign-in case blocks later passes; offline and other failures retry
                    // on the next tick.
                    if (status == "Sign-in needed") _authenticationBlocked = true;
                    SetStatus(status, ex.Message);
                    _log($"Sync[{_tenant}]: {ex.Message}");
                }
                finally { _gate.Release(); }
            }
            else if (Paused) SetStatus("Paused");
            // Persist a pause change even while syncing is paused.
            if (_state.Paused != Paused)
            {
                // Takes the gate so the pause flag is saved without racing a command that also
                // saves.
                await _gate.WaitAsync(ct);
                try { Save(); }
                finally { _gate.Release(); }
            }
            // Ends early when Wake releases the semaphore; a cancelled token during the wait ends
            // the loop.
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Fetches the inventory, then for each group builds the desired tracked items, removes what
    /// vanished, applies renames, conflicts and placeholders, and replaces that group's entries. It
    /// throws on loops, missing parents or case-only name clashes, leaving earlier groups applied
    /// and the inventory unsaved.
    /// </summary>
    private async Task RefreshRemoteAsync(CancellationToken ct)
    {
        // A full listing is forced after a refresh-all request or while placeholders must be
        // rebuilt; otherwise the stored cursor allows a delta.
        var inventory = await RemoteInventory.RefreshAsync(_state.RemoteInventory, _api.ListGroupsAsync,
            _api.FullSyncAsync, cursor => _api.DeltaSyncAsync(null, cursor), ct,
            forceFull: _forceFullRefresh || _state.RebuildMissingPlaceholders);
        // Read before the new inventory is stored, so it still holds the previous group list used
        // later to find renamed group folders.
        var remoteGroups = _state.RemoteInventory?.Groups ?? [];
        var responses = inventory.Groups.Select(group => inventory.Snapshots[group.Id]).ToList();
        _groups = inventory.Groups;
        // Groups in the fresh listing; uploads for any other group are marked access removed at
        // the end.
        var active = _groups.Select(g => g.Id).ToHashSet();
        int incompatible = 0;

        foreach (var response in responses)
        {
            ct.ThrowIfCancellationRequested();
            var group = response.Group;
            // Each group is a top-level folder of the sync root.
            var groupPath = WorkspaceState.SafeName(group.Name);
            // A group folder the bootstrap once ignored becomes managed again now that the server
            // lists it.
            _state.IgnoredPaths.RemoveAll(p => p.Equals(groupPath, StringComparison.OrdinalIgnoreCase));
            Directory.CreateDirectory(Full(groupPath));
            var paths = new Dictionary<string, string>();
            var foldersById = response.Folders.ToDictionary(f => f.Id);
            // Every tracked item of this group, files included, keyed by ID; it ends up as the
            // group's new entry list.
            var localItems = _state.Items.Where(i => i.GroupId == group.Id).ToDictionary(i => i.Id);
            // Builds a folder's relative path by walking its parents, caching each result in
            // paths; seen records IDs on the current chain to detect cycles. For example folder B
            // under A in group G gives "G\A\B".
            string FolderPath(Folder folder, HashSet<string>? seen = null)
            {
                ct.ThrowIfCancellationRequested();
                if (paths.TryGetValue(folder.Id, out var known)) return known;
                seen ??= [];
                if (!seen.Add(folder.Id)) throw new IOException("The folder tree contains a loop.");
                // A folder whose parent is not in this listing has no safe
                // filesystem parent.
                var parent = folder.ParentId is null ? null : foldersById.GetValueOrDefault(folder.ParentId);
                if (folder.ParentId is not null && parent is null)
                    throw new IOException("A parent folder is missing. Sync will retry.");
                // SafeName can throw WindowsNameException, which the folder loop catches per
                // folder; an exception from a parent also marks the child as unavailable.
                return paths[folder.Id] = Path.Combine(parent is null ? groupPath : FolderPath(parent, seen), WorkspaceState.SafeName(folder.Name));
            }

            var incoming = new List<TrackedItem>();
            var unavailable = new HashSet<string>();
            foreach (var folder in response.Folders)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    incoming.Add(new TrackedItem { Id = folder.Id, IsFolder = true, GroupId = group.Id, ParentId = folder.ParentId, RelativePath = FolderPath(folder), UpdatedAt = folder.UpdatedAt });
                }
                catch (WindowsNameException) { unavailable.Add(folder.Id); }
            }
            // Only ready or processing files are mirrored; other statuses are treated as absent,
            // so their local entries fall into the removal pass.
            foreach (var file in response.Files.Where(f => f.Status is "READY" or "PROCESSING"))
            {
                ct.ThrowIfCancellationRequested();
                // Files inside an unusable folder are skipped and counted as well, since there is
                // no local path to put them at.
                if (file.FolderId is not null && unavailable.Contains(file.FolderId)) { unavailable.Add(file.Id); continue; }
                // Any other folder missing from paths aborts the whole refresh rather than placing
                // the file somewhere wrong.
                var folderPath = file.FolderId is null ? groupPath : paths.TryGetValue(file.FolderId, out var p) ? p : throw new IOException("The file's folder is missing.");
                try
                {
                    incoming.Add(new TrackedItem
                    {
                        Id = file.Id,
                        GroupId = group.Id,
                        ParentId = file.FolderId,
                        RelativePath = Path.Combine(folderPath, WorkspaceState.SafeName(file.OriginalName)),
                        UpdatedAt = file.UpdatedAt,
                        ContentVersion = file.ContentVersion,
                        SizeBytes = file.SizeBytes,
                        MimeType = file.MimeType
                    });
                }
                catch (WindowsNameException) { unavailable.Add(file.Id); }
            }
            // Some releases let two people create the same name together.
            // NTFS cannot represent both names. Keep the original server names;
            // never change them and never let one cloud file overwrite another.
            incompatible += unavailable.Count;
            // Paths are compared case-insensitively, as NTFS does, so "Report.pdf" and
            // "report.pdf" in one folder stop the refresh before any disk change for this group.
            if (incoming.GroupBy(d => d.RelativePath, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
                throw new IOException("Some filenames differ only by letter case. Rename one on Flick before syncing this group on Windows.");
            // Unavailable IDs count as remote so their existing local entries are not treated as
            // deleted on the server.
            var remoteIds = incoming.Select(d => d.Id).Concat(unavailable).ToHashSet();

            // Remove local objects that disappeared remotely. Longest paths
            // first, so descendants are handled before their folders.
            foreach (var old in _state.Items.Where(i => i.GroupId == group.Id && !remoteIds.Contains(i.Id))
                .OrderByDescending(i => i.RelativePath.Length).ToList())
            {
                ct.ThrowIfCancellationRequested();
                var full = Full(old.RelativePath);
                if (File.Exists(full))
                {
                    // A locally modified file must never disappear. Move it
                    // to the workspace recovery folder unless it still equals
                    // the last materialised version.
                    if (LocalFiles.OnlineOnly(full) && !Dirty(old, full)) File.Delete(full);
                    else Recover(full, "Removed on Flick");
                }
                else if (Directory.Exists(full) && DeletedFolderRecovery.RemoveEmpty(full, old.Id)) { }
                else if (Directory.Exists(full))
                {
                    // Never delete a folder that may hold a locally modified
                    // cloud placeholder or an unsent local file.
                    _state.IgnoredPaths.Add(old.RelativePath);
                }
                // Removing it from this dictionary keeps it out of the group's rebuilt entry list.
                localItems.Remove(old.Id);
                // Stop all pending work for the removed folder.
                if (old.IsFolder) StopDestination(old.RelativePath);
                _state.Items.Remove(old);
            }

            // Folders sort before files and parents before descendants, so new
            // folders are created top-down and renamed before their children.
            foreach (var item in incoming.OrderBy(i => i.IsFolder ? 0 : 1).ThenBy(i => i.RelativePath.Length))
            {
                ct.ThrowIfCancellationRequested();
                var old = localItems.GetValueOrDefault(item.Id);
                // Set when only the metadata of an unchanged local file was updated.
                bool materialisedLocally = false;
                // Any differing field, or a pending rebuild, sends the item through the update
                // path; unchanged items keep their existing entry as is.
                if (_state.RebuildMissingPlaceholders || old is null || old.RelativePath != item.RelativePath
                    || old.UpdatedAt != item.UpdatedAt || old.ContentVersion != item.ContentVersion
                    || old.SizeBytes != item.SizeBytes || old.ParentId != item.ParentId || old.IsFolder != item.IsFolder)
                {
                    _folderStatusNeeded = true;
                    var full = Full(item.RelativePath);
                    if (old is not null)
                    {
                        var oldFull = Full(old.RelativePath);
                        // Paths differing only by letter case compare equal, so a case-only rename
                        // leaves the disk name untouched.
                        if (!string.Equals(old.RelativePath, item.RelativePath, StringComparison.OrdinalIgnoreCase) &&
                            (File.Exists(oldFull) || Directory.Exists(oldFull)))
                        {
                            // Do not replace a user file with a cloud rename.
                            if (!File.Exists(full) && !Directory.Exists(full))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                                if (old.IsFolder) Directory.Move(oldFull, full); else File.Move(oldFull, full);
                                // Descendant paths are rewritten by prefix, so moving "G\A" to
                                // "G\B" turns "G\A\x.pdf" into "G\B\x.pdf".
                                if (old.IsFolder) foreach (var child in _state.Items.Where(i => i.RelativePath.StartsWith(old.RelativePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                                    child.RelativePath = $"{item.RelativePath}{child.RelativePath[old.RelativePath.Length..]}";
                                old.RelativePath = item.RelativePath;
                            }
                            else
                            {
                                // Skipping leaves the old entry in place, so the item stays
                                // tracked at its old path and the clash is reported instead of
                                // resolved.
                                SetStatus("Needs attention", "A local file already uses the new name. Both copies are kept.");
                                continue;
                            }
                        }
                        // A newly discovered cloud version would overwrite the
                        // only local copy of an offline user edit. Preserve the
                        // edit and mark its upload as a conflict.
                        if (!item.IsFolder && File.Exists(full) && item.ContentVersion != old.ContentVersion)
                        {
                            // Either a local edit or an active replacement upload for this file
                            // counts as an offline edit.
                            if (Dirty(old, full) || _state.Uploads.Any(u => u.ReplaceFileId == old.Id && !u.Cancelled))
                            {
                                QueueUpload(old, full, replace: true);
                                // QueueUpload returns early when a row already exists for the
                                // path, so this finds either the new row or the existing one.
                                var upload = _state.Uploads.First(u => u.RelativePath == old.RelativePath && !u.Cancelled);
                                upload.Status = "Conflict";
                                upload.Error = "This file changed on Flick. Save your edit as a copy or keep the cloud version.";
                                // Skipping keeps the old version as the baseline, so the next
                                // refresh sees the same difference and keeps the conflict until
                                // the user chooses.
                                continue;
                            }
                            // Without local edits the placeholder is refreshed to the new
                            // version's size and time.
                            LocalFiles.Refresh(full, item.Id, item.SizeBytes, ParseDate(item.UpdatedAt));
                        }
                        // Same content with newer metadata is not a conflict.
                        // Keep any pending rename moves, but never replace local
                        // bytes for that metadata-only update.
                        if (!item.IsFolder && File.Exists(full) && item.ContentVersion == old.ContentVersion
                            && item.UpdatedAt != old.UpdatedAt && !Dirty(old, full) && !_state.Uploads.Any(u => u.ReplaceFileId == old.Id && !u.Cancelled))
                        {
                            LocalFiles.UpdateMetadata(full, item.Id, item.SizeBytes, ParseDate(item.UpdatedAt));
                            // Marks that local metadata was rewritten, so the baseline below is
                            // taken from disk instead of the old entry.
                            materialisedLocally = true;
                        }
                        // Nothing on disk and no rebuild means the old entry is kept, so the next
                        // local scan finds it missing and handles it as a local move or deletion.
                        if (!File.Exists(full) && !Directory.Exists(full) && !_state.RebuildMissingPlaceholders) continue;
                    }
                    else
                    {
                        // No baseline on this disk. A local file with the same
                        // placeholder file ID may be an unsaved edit from the old
                        // app; otherwise it is a real path collision.
                        if (File.Exists(full))
                        {
                            // A different placeholder ID goes to recovery; a hydrated file whose
                            // size or write time differs from the cloud version also goes to
                            // recovery; a matching online-only file is refreshed; a hydrated file
                            // that matches is left alone.
                            if (ThumbnailPipeServer.GetFileIdFromPlaceholder(full) != item.Id) Recover(full, "Existing local copy");
                            else if (!LocalFiles.OnlineOnly(full) && (new FileInfo(full).Length != item.SizeBytes || File.GetLastWriteTimeUtc(full).Ticks != ParseDate(item.UpdatedAt).Ticks))
                                Recover(full, "Local edit from the previous app");
                            else if (LocalFiles.OnlineOnly(full))
                                LocalFiles.Refresh(full, item.Id, item.SizeBytes, ParseDate(item.UpdatedAt));
                        }
                    }

                    if (item.IsFolder) Directory.CreateDirectory(full);
                    else if (!File.Exists(full))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                        // The identity "file:" plus the ID is what DownloadStreamAsync later
                        // strips to request the bytes.
                        _cloud!.CreatePlaceholders(Path.GetDirectoryName(full)!, [new PlaceholderInfo(
                            Path.GetFileName(full), $"file:{item.Id}", false,
                            item.SizeBytes, ParseDate(item.UpdatedAt), ParseDate(item.UpdatedAt))]);
                    }
                    // If neither a file nor a folder exists after this, the refresh stops, so the
                    // item is never recorded as present.
                    if (!File.Exists(full) && !Directory.Exists(full))
                        throw new IOException("Flick could not restore a cloud placeholder. Cloud files are kept; reconnect will retry.");
                    // Always remember the last cloud-committed version. A
                    // freshly downloaded file is different from its remote file
                    // until the next refresh, so recording "NTFS equals remote"
                    // would make Flick upload the original file back again.
                    item.LastWriteTicks = item.IsFolder ? 0L : old is not null && old.ContentVersion == item.ContentVersion && !materialisedLocally ? old.LastWriteTicks : File.GetLastWriteTimeUtc(full).Ticks;
                    item.LocalIdentity = LocalFiles.Identity(full);
                    // Storing the new item replaces the old entry, carrying the updated path,
                    // version and identity into the rebuilt list.
                    localItems[item.Id] = item;
                    // A path that was ignored earlier is managed again once the cloud item sits
                    // there.
                    _state.IgnoredPaths.Remove(item.RelativePath);
                }
            }

            // The group's entries are replaced as a whole by the dictionary: unchanged entries,
            // updated ones, and none of those removed above.
            _state.Items.RemoveAll(item => item.GroupId == group.Id);
            _state.Items.AddRange(localItems.Values);
        }

        // Groups can be renamed on Flick, so remove a former group folder
        // when it is empty. A non-empty directory may contain a file that has
        // not reached the queue yet and therefore is not touched.
        GroupRoots.RemoveEmptyFormerRoots(RootPath, remoteGroups, inventory.Groups);
        // Membership can disappear even when a group itself still exists.
        // Keep those bytes and stop pretending they are waiting for retry.
        foreach (var upload in _state.Uploads.Where(u => !active.Contains(u.GroupId) && !u.Cancelled))
        {
            upload.Status = "Access removed";
            upload.Error = "You no longer have sync access to this group. Your local copy is kept.";
        }
        _state.RebuildMissingPlaceholders = false;
        var previousInventory = _state.RemoteInventory;
        // If saving fails the previous inventory is put back, so the in-memory inventory never
        // claims a listing that was not persisted.
        _state.RemoteInventory = inventory;
        try { Save(); }
        catch { _state.RemoteInventory = previousInventory; throw; }
        _forceFullRefresh = false;
        _incompatibleNames = incompatible;
        _initialised = true;
        _lastRemote = DateTime.UtcNow;
        Changed?.Invoke();
        // Folder cover refresh runs at most once a minute.
        if (DateTime.UtcNow - _lastCovers > TimeSpan.FromMinutes(1))
        {
            _folderImages ??= new FolderImages(_api, _log);
            // Record copies taken from the last saved snapshot, so background work never touches
            // objects the loop is changing.
            var folders = _snapshot.Items.Where(i => i.IsFolder).Select(i => i with { }).ToArray();
            async Task CoverWorkAsync()
            {
                foreach (var group in _groups)
                {
                    ct.ThrowIfCancellationRequested();
                    await _folderImages.RefreshAsync(group.Id, RootPath, folders.Where(i => i.GroupId == group.Id).ToArray(), ct);
                }
            }
            // A directory can contain several thousand files. Let Explorer and
            // the next sync pass run while folder icon downloads and writes
            // complete away from this status loop.
            if (_coverRefresh.TryStart(CoverWorkAsync, ex => _log($"Folder previews: {ex.Message}"))) _lastCovers = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Detects local moves, renames and deletions of tracked items and sends them to the server at
    /// once, queues uploads for edited files, creates new folders on the server, and queues new
    /// files. readyImports skips the three-second settle check for files just copied in by
    /// ImportAsync.
    /// </summary>
    private async Task ScanLocalAsync(CancellationToken ct, bool readyImports = false)
    {
        // Ignored subtrees are skipped by the walk.
        bool Ignored(string path) => IsIgnored(Path.GetRelativePath(RootPath, path));
        var activeGroups = _groups.Select(g => g.Id).ToHashSet();
        // Rebuilt here so ignore changes made since the last Save apply to this walk.
        _ignoredIndex = _state.IgnoredPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each entry may be a file or a folder, as the Directory.Exists checks below show.
        var localPaths = FolderSyncStatus.Walk(RootPath, Ignored, ct).ToList();
        var discovered = _state.Items.Select(i => i.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A queued item is metadata, not a live cloud file.
        var queuedPaths = _state.Uploads.Where(u => !u.Cancelled).Select(u => u.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Tracked folders keyed by relative path; new folders created below are added so their
        // children in the same pass find a parent.
        var localFolders = _state.Items.Where(i => i.IsFolder).ToDictionary(i => i.RelativePath, StringComparer.OrdinalIgnoreCase);

        (string? GroupId, string? ParentId) LocalParent(string path)
        {
            var parentPath = Path.GetRelativePath(RootPath, Path.GetDirectoryName(path)!);
            if (localFolders.TryGetValue(parentPath, out var folder)) return (folder.GroupId, folder.Id);
            return (_groups.FirstOrDefault(g => g.Name.Equals(parentPath, StringComparison.OrdinalIgnoreCase))?.Id, null);
        }

        // A root file cannot be placed under Flick. Name the file and its
        // containing context so the user does not have to search the tree.
        foreach (var warning in _rootWarnings.Keys.Where(p => !File.Exists(Full(p)) && !Directory.Exists(Full(p))).ToArray())
        {
            _rootWarnings.Remove(warning);
            ActivityLog?.ResolveBlocked(warning, _tenant);
        }
        // Only entries directly under the root are checked here; group folders are accepted,
        // everything else gets a warning.
        foreach (var modified in localPaths.Where(p => string.Equals(Path.GetDirectoryName(p), RootPath, StringComparison.OrdinalIgnoreCase)))
        {
            var name = Path.GetFileName(modified);
            if (Directory.Exists(modified) && _groups.Any(g => WorkspaceState.SafeName(g.Name).Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                if (_rootWarnings.Remove(name)) ActivityLog?.ResolveBlocked(name, _tenant);
                continue;
            }
            var warning = _groups.Count == 0 ? UploadDestinations.Unavailable(_groups)
                : "The workspace root contains group folders only. Move this item into a group folder to sync it. Your local file is kept.";
            // Reported only when the message for that name is new or changed, so each scan does
            // not repeat the same activity entry.
            if (!_rootWarnings.TryGetValue(name, out var existing) || existing != warning)
            {
                _rootWarnings[name] = warning;
                ReportBlockedUpload(modified, warning);
            }
        }

        // A local move keeps the file identity; it is sent as a PATCH of the
        // original ID and must never look like Delete+new Upload.
        var originals = new Dictionary<string, string>();
        foreach (var item in localPaths)
        {
            ct.ThrowIfCancellationRequested();
            var id = LocalFiles.Identity(item);
            if (id.Length > 0) originals.TryAdd(id, item);
        }

        // Tracked items, parents first: detect local moves, deletions and edits.
        foreach (var tracked in _state.Items.Where(i => activeGroups.Contains(i.GroupId)).OrderBy(i => i.RelativePath.Length).ToList())
        {
            ct.ThrowIfCancellationRequested();
            var path = Full(tracked.RelativePath);
            string? moveTarget = null;
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                // Placeholder recovery runs before local scanning. Until
                // a restored placeholder exists, it is not a user deletion.
                if (_state.RebuildMissingPlaceholders) continue;
                // A tracked item gone from its path but whose identity appears elsewhere was moved
                // or renamed locally.
                if ((moveTarget = originals.GetValueOrDefault(tracked.LocalIdentity)) is not null)
                {
                    var (moveGroup, moveParent) = LocalParent(moveTarget);
                    if (moveGroup != tracked.GroupId)
                    {
                        // Cross-group renaming must not make the server
                        // delete from one group and recreate in another. The new path counts as
                        // known and keeps its warning until the item is moved back.
                        var movedTo = Path.GetRelativePath(RootPath, moveTarget);
                        discovered.Add(movedTo); _rootWarnings[movedTo] = "Use Move To on Flick to move items between groups."; continue;
                    }
                    var endpoint = tracked.IsFolder ? $"/api/folders/{tracked.Id}" : $"/api/files/{tracked.Id}";
                    // The name comparison is case-sensitive, so a change of letter case alone is
                    // sent as a rename.
                    if (Path.GetFileName(moveTarget) != Path.GetFileName(path))
                    {
                        var renamed = await _api.RequestAsync<JsonElement>("PATCH", endpoint,
                            new { name = Path.GetFileName(moveTarget), baseUpdatedAt = tracked.UpdatedAt });
                        tracked.UpdatedAt = renamed.GetProperty("updatedAt").GetString()!;
                        InvalidateRemoteGroup(tracked.GroupId);
                        Save();
                    }
                    if (moveParent != tracked.ParentId)
                    {
                        // Folders take parentId and files take folderId; a null parent moves the
                        // item to the group's top level.
                        object body = tracked.IsFolder ? new { parentId = moveParent, baseUpdatedAt = tracked.UpdatedAt }
                            : new { folderId = moveParent, baseUpdatedAt = tracked.UpdatedAt };
                        var moved = await _api.RequestAsync<JsonElement>("PATCH", endpoint, body);
                        tracked.UpdatedAt = moved.GetProperty("updatedAt").GetString()!;
                        tracked.ParentId = moveParent;
                        InvalidateRemoteGroup(tracked.GroupId);
                        Save();
                    }
                    var previous = tracked.RelativePath;
                    tracked.RelativePath = Path.GetRelativePath(RootPath, moveTarget);
                    // Descendants of a moved folder get the new prefix so later iterations look
                    // for them at their new paths.
                    if (tracked.IsFolder) foreach (var child in _state.Items.Where(i => i.RelativePath.StartsWith(previous + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                        child.RelativePath = $"{tracked.RelativePath}{child.RelativePath[previous.Length..]}";
                    // The new paths are tracked, so the new-item pass below does not upload them again.
                    discovered.UnionWith(_state.Items.Select(i => i.RelativePath));
                    ActivityLog?.Log("moved", Path.GetFileName(moveTarget), tracked.IsFolder ? "folder" : "file", null, _tenant);
                    // Forces a remote refresh next pass to confirm the new server state.
                    _lastRemote = DateTime.MinValue; Save();
                    continue;
                }
                // Removed locally without a matching move: delete it on Flick,
                // guarded by the last known server version.
                var deletePath = tracked.IsFolder ? $"/api/folders/{tracked.Id}" : $"/api/files/{tracked.Id}";
                // Files also send their content version, for example "?baseUpdatedAt=<escaped
                // time>&baseVersion=4", so a newer cloud edit blocks the delete.
                var deleteQuery = $"?baseUpdatedAt={Uri.EscapeDataString(tracked.UpdatedAt)}" + (tracked.IsFolder ? "" : $"&baseVersion={tracked.ContentVersion}");
                // A not-found reply falls through to the normal removal below.
                try { await _api.RequestAsync<JsonElement>("DELETE", deletePath + deleteQuery, null); }
                catch (FlickApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { /* already gone */ }
                catch (FlickApiException ex) when (ex.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Conflict)
                {
                    // Another device changed or deleted the item. Stop the
                    // stale removal and let the next remote pass restore or
                    // conflict-protect the server version.
                    _state.Items.RemoveAll(i => i.Id == tracked.Id || (tracked.IsFolder && i.RelativePath.StartsWith(tracked.RelativePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
                    InvalidateRemoteGroup(tracked.GroupId); Save(); _lastRemote = DateTime.MinValue;
                    ActivityLog?.Log("error", Path.GetFileName(path), tracked.IsFolder ? "folder" : "file", $"Delete stopped: {ex.Message} Cloud contents will be restored locally.", _tenant);
                    continue;
                }
                _state.Items.Remove(tracked);
                InvalidateRemoteGroup(tracked.GroupId);
                Save(); _lastRemote = DateTime.MinValue;
                ActivityLog?.Log("deleted", Path.GetFileName(path), tracked.IsFolder ? "folder" : "file", "Moved to Trash on Flick", _tenant);
                continue;
            }
            // Only unignored, unqueued files whose content differs from the baseline and can be
            // opened for reading are queued as replacements.
            if (tracked.IsFolder || IsIgnored(tracked.RelativePath) || queuedPaths.Contains(tracked.RelativePath) || !Dirty(tracked, path) || !AvailableForSync(path)) continue;
            // Recording the path prevents the new-item pass from queuing the same file again.
            QueueUpload(tracked, path, replace: true); queuedPaths.Add(tracked.RelativePath);
        }

        // New local folders and files, parents first.
        foreach (var path in localPaths.OrderBy(p => p.Length))
        {
            ct.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(RootPath, path);
            // Skips tracked, queued and ignored paths and the group folders themselves, whose
            // names match a group exactly.
            if (discovered.Contains(relative) || queuedPaths.Contains(relative) || IsIgnored(relative) || _groups.Any(g => string.Equals(relative, g.Name, StringComparison.OrdinalIgnoreCase))) continue;
            var (group, parent) = LocalParent(path);
            // Paths with no resolvable group are skipped; top-level items were already warned
            // about.
            if (group is null) continue;

            if (Directory.Exists(path))
            {
                // POST /api/folders is idempotent on client_request_id, so a
                // process crash after the server created the folder is retried
                // with the same ID and attached to the returned record.
                if (!_state.FolderRequests.TryGetValue(relative, out var clientRequestId))
                {
                    // The request ID is saved before the call, so a crash after the server created
                    // the folder retries with the same ID.
                    _state.FolderRequests[relative] = clientRequestId = Guid.NewGuid().ToString();
                    Save();
                }
                var folder = await _api.CreateFolderAsync(Path.GetFileName(path), group, parent, clientRequestId);
                var tracked = new TrackedItem { Id = folder.Id, GroupId = group, ParentId = parent, RelativePath = relative, IsFolder = true, UpdatedAt = folder.UpdatedAt, LocalIdentity = LocalFiles.Identity(path) };
                _state.Items.Add(tracked);
                // Added to both maps so files inside this folder, which sort later by length,
                // resolve it as their parent.
                localFolders[relative] = tracked; discovered.Add(relative);
                // The request is done once the folder is tracked, so a folder made at this path
                // later, after this one is deleted, gets a request ID of its own.
                _state.FolderRequests.Remove(relative);
                InvalidateRemoteGroup(group);
                Save();
            }
            else if (readyImports || File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddSeconds(-3))
            {
                // New files carry no ID, so QueueUpload records no replacement target.
                if (AvailableForSync(path)) QueueUpload(new TrackedItem { RelativePath = relative, GroupId = group, ParentId = parent, MimeType = Mime(path) }, path, replace: false);
            }
            // Not settled yet: scan again on the next tick, since no further change event may come.
            else Interlocked.Exchange(ref _scanNeeded, 1);
        }
    }

    /// <summary>
    /// Marks the group for refetch in the cached inventory and forces the next pass to refresh.
    /// </summary>
    private void InvalidateRemoteGroup(string groupId)
    {
        _state.RemoteInventory?.DirtyGroups.Add(groupId);
        _lastRemote = DateTime.MinValue;
    }

    /// <summary>
    /// At most one active row per path, compared case-insensitively; the size and write time
    /// captured here later decide whether the uploaded file was edited during transfer.
    /// </summary>
    private void QueueUpload(TrackedItem item, string path, bool replace)
    {
        if (_state.Uploads.Any(u => u.RelativePath.Equals(item.RelativePath, StringComparison.OrdinalIgnoreCase) && !u.Cancelled)) return;
        var info = new FileInfo(path);
        _state.Uploads.Add(new PendingUpload { RelativePath = item.RelativePath, GroupId = item.GroupId, FolderId = item.ParentId, ReplaceFileId = replace ? item.Id : null,
            BaseVersion = item.ContentVersion, SizeBytes = info.Length, LastWriteTicks = info.LastWriteTimeUtc.Ticks });
        _folderStatusNeeded = true;
    }

    /// <summary>
    /// Drops queued replacement rows whose file Windows reports in sync with the tracked version.
    /// Rows with errors, a server file ID, a newer tracked version or any status but "Queued" are
    /// kept.
    /// </summary>
    private void ReconcileUnchangedUploads(CancellationToken ct)
    {
        if (_state.Uploads.Count == 0) return;
        var byId = _state.Items.ToDictionary(i => i.Id);
        int removed = 0;
        foreach (var upload in _state.Uploads.ToArray())
        {
            ct.ThrowIfCancellationRequested();
            if (upload.Cancelled || upload.Status != "Queued" || upload.Error is not null || upload.ServerFileId is not null
                || upload.ReplaceFileId is null || !byId.TryGetValue(upload.ReplaceFileId, out var item) || item.ContentVersion != upload.BaseVersion)
                continue;
            var path = Full(upload.RelativePath);
            // Drop a replacement upload only when Windows reports the file in
            // sync with the accepted cloud content and its placeholder still
            // names the same cloud file.
            if (!File.Exists(path) || new FileInfo(path).Length != item.SizeBytes || !LocalFiles.InSync(path).GetValueOrDefault()
                || ThumbnailPipeServer.GetFileIdFromPlaceholder(path) != item.Id) continue;
            // Records the current write time as the new baseline for the file that stays tracked.
            item.LastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks;
            _state.Uploads.Remove(upload);
            removed++;
        }
        if (removed == 0) return;
        _log($"Sync[{_tenant}]: removed {removed} unchanged replacement uploads after checking Windows sync state.");
        _folderStatusNeeded = true;
        Save();
    }

    /// <summary>
    /// Renews or releases import leases first, then works through the upload rows in order, at most
    /// ten per pass. A sign-in or transient failure rethrows so the whole pass stops.
    /// </summary>
    private async Task ProcessQueueAsync(CancellationToken ct)
    {
        // A lease with no remaining uploads under its folder is released;
        // otherwise it is renewed.
        foreach (var lease in _state.ImportLeases.ToList())
        {
            // A lease on "G\Imports" stays alive while any active row sits under "G\Imports\",
            // such as "G\Imports\a.jpg".
            if (!_state.Uploads.Any(u => !u.Cancelled && u.RelativePath.StartsWith(lease.RelativePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                await _api.RequestAsync<JsonElement>("POST", "/api/transfers/lease", new { action = "release", leaseId = lease.LeaseId });
                _state.ImportLeases.Remove(lease);
                Save();
                continue;
            }
            await _api.RequestAsync<JsonElement>("POST", "/api/transfers/lease", new { action = "renew", leaseId = lease.LeaseId });
        }

        int processed = 0;
        // The list is copied because rows are removed while iterating.
        foreach (var pending in _state.Uploads.ToList())
        {
            ct.ThrowIfCancellationRequested();
            if (Paused || QueueStopRequested) break;
            var uploader = new DesktopUploader(_api);
            // Cancelled rows are cancelled on the server before removal; if that call fails the
            // row stays for the next pass.
            if (pending.Cancelled) { try { await uploader.CancelAsync(pending); } catch { continue; } _state.Uploads.Remove(pending); Save(); continue; }
            // Rows waiting for their retry time or in a state needing the user are skipped and not
            // counted.
            if (pending.NextAttempt > DateTime.UtcNow || pending.Status is "Conflict" or "Access removed" or "Failed") continue;
            // The check fires on the eleventh eligible row, so ten are attempted per pass and Wake
            // starts the next pass at once.
            if (processed++ == 10) { Wake(); break; } // remaining uploads automatically continue promptly
            var path = Full(pending.RelativePath);
            // A vanished local file ends its upload instead of failing repeatedly.
            if (!File.Exists(path)) { pending.Cancelled = true; pending.Error = null; ActivityLog?.Log("skipped", Path.GetFileName(path), "file", "The local file was removed. Upload stopped.", _tenant); Save(); continue; }
            // The destination folder is no longer tracked; stop uploads into it.
            if (pending.FolderId is not null && !_state.Items.Any(item => item.IsFolder && item.Id == pending.FolderId))
            {
                StopDestination(Path.GetDirectoryName(pending.RelativePath)!);
                Save();
                continue;
            }

            // Linked to the loop token, so Pause or Stop can cancel this upload alone while
            // shutdown still cancels it.
            using var uploadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _uploadCts = uploadCts;
            try
            {
                SetStatus("Uploading");
                pending.Status = "Uploading"; pending.Error = null;
                TransferName = Path.GetFileName(path); TransferTotal = pending.SizeBytes; TransferBytes = 0;
                Changed?.Invoke();
                // The uploader is handed Save and a progress callback that updates TransferBytes
                // for the UI.
                var fileId = await uploader.UploadAsync(pending, path, Mime(path), Save,
                    bytes => { TransferBytes = bytes; Changed?.Invoke(); }, uploadCts.Token);
                var file = await _api.FetchFileAsync(fileId);
                // The server may have stored the file under another name.
                var finalPath = Full(Path.Combine(Path.GetDirectoryName(pending.RelativePath)!, WorkspaceState.SafeName(file.OriginalName)));
                if (!string.Equals(path, finalPath, StringComparison.OrdinalIgnoreCase) && !File.Exists(finalPath)) File.Move(path, finalPath);
                // If the old path still exists, the rename did not happen because the server's
                // name was already taken locally.
                if (!string.Equals(path, finalPath, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                    throw new IOException("The upload completed, but its new name is already used locally. Both copies are kept.");
                path = finalPath;
                // A new file starts at version 1 and a replacement raises its base by one, so base
                // version 3 expects 4.
                var version = pending.ReplaceFileId is null ? 1 : pending.BaseVersion + 1;
                // A large PDF or document can be edited while its first copy
                // is transferring. Never keep that changed file as a
                // Windows-synced placeholder for the uploaded version.
                var unchanged = new FileInfo(path).Length == pending.SizeBytes &&
                    File.GetLastWriteTimeUtc(path).Ticks == pending.LastWriteTicks;
                // The file is marked in sync only if it was not changed during upload and the
                // server's version matches the expected one.
                LocalFiles.Adopt(path, fileId, unchanged && file.ContentVersion == version);
                _state.Items.RemoveAll(i => i.Id == fileId);
                _state.Items.Add(new TrackedItem { Id = fileId, GroupId = pending.GroupId, ParentId = pending.FolderId,
                    RelativePath = Path.GetRelativePath(RootPath, path), UpdatedAt = file.UpdatedAt,
                    ContentVersion = version, SizeBytes = pending.SizeBytes, LastWriteTicks = pending.LastWriteTicks,
                    LocalIdentity = LocalFiles.Identity(path), MimeType = file.MimeType });
                _state.Uploads.Remove(pending); AddTraffic(pending.SizeBytes, true);
                // The cached group snapshot gets the server record, so the cached inventory does
                // not lag behind the upload.
                if (_state.RemoteInventory?.Snapshots.TryGetValue(pending.GroupId, out var uploadSnapshot) == true)
                {
                    // Replace the uploaded file in the cached group snapshot.
                    uploadSnapshot.Files.RemoveAll(f => f.Id == file.Id);
                    uploadSnapshot.Files.Add(file);
                }
                _lastRemote = DateTime.MinValue; // pick up hash/thumbnail state
                _folderStatusNeeded = true;
                Save();
                ActivityLog?.Log("uploaded", file.OriginalName, "file", "Completed", _tenant, fileId);
            }
            catch (OperationCanceledException) when (uploadCts.IsCancellationRequested)
            {
                // Stop keeps the file local. Do not create a placeholder that
                // ShellFolder may later try to open from the cloud.
                pending.Status = "Queued";
                Save();
                if (ct.IsCancellationRequested) throw;
            }
            catch (Exception ex)
            {
                pending.Error = ex.Message;
                var transient = UploadRetryPolicy.IsTransient(ex);
                // Sign-in errors, transient errors, 409 conflicts and 403 access errors each get
                // their own status; anything else is "Failed", which the queue skips until
                // retried.
                pending.Status = UploadRetryPolicy.NeedsSignIn(ex) ? "Sign-in needed"
                    : transient ? "Waiting to retry"
                    : ex is FlickApiException { StatusCode: HttpStatusCode.Conflict } ? "Conflict"
                    : ex is FlickApiException { StatusCode: HttpStatusCode.Forbidden } ? "Access removed" : "Failed";
                // Only transient failures raise the attempt count that lengthens the retry delay.
                if (transient) pending.TransientAttempts++;
                pending.NextAttempt = DateTime.UtcNow + UploadRetryPolicy.Delay(pending.TransientAttempts);
                Save();
                if (!transient) ActivityLog?.Log("error", Path.GetFileName(path), "file", ex.Message, _tenant);
                // Auth or connectivity failures must stop the run so the UI
                // never says "up to date" while every remaining item failed.
                if (pending.Status == "Sign-in needed" || transient) throw;
            }
            finally { TransferName = null; TransferBytes = 0; TransferTotal = 0; _uploadCts = null; Changed?.Invoke(); }
        }
    }

    /// <summary>Imports copied or dragged local files and folders by copying them into the sync root first.</summary>
    public async Task ImportAsync(string[] sources, string groupId, string? folderId, CancellationToken ct)
    {
        if (_stopping) throw new OperationCanceledException("Flick is restarting. Try importing after it reopens.");
        await _gate.WaitAsync(ct);
        try
        {
            // Checked again after the gate, since Stop may have run while this call waited.
            if (_stopping) throw new OperationCanceledException("Flick is restarting. Try importing after it reopens.");
            // Groups are fetched fresh so the destination check uses current membership.
            _groups = await _api.ListGroupsAsync();
            var group = UploadDestinations.RequireGroup(_groups, groupId);
            // A folder must be tracked, be a folder and belong to the named group.
            var folder = folderId is null ? null : _state.Items.FirstOrDefault(i => i.Id == folderId && i.IsFolder && i.GroupId == groupId);
            if (folderId is not null && folder is null) throw new IOException("Choose an accessible folder in this group.");
            var relative = folder?.RelativePath ?? WorkspaceState.SafeName(group.Name);
            var destination = Full(relative);
            Directory.CreateDirectory(destination);
            // A transfer lease on the server covers the whole import batch.
            var batchId = Guid.NewGuid().ToString();
            var lease = await _api.RequestAsync<JsonElement>("POST", "/api/transfers/lease", new { action = "start", groupId, folderId, clientRequestId = batchId });
            // The lease is stored with the destination path, so ProcessQueueAsync renews it while
            // uploads under it remain and releases it afterwards.
            _state.ImportLeases.Add(new ImportLease(batchId, lease.GetProperty("leaseId").GetString()!, relative, groupId, folderId));
            Save();

            using var importCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _importCts = importCts;
            // From here on every step, including the final scan, observes import cancellation.
            ct = importCts.Token;
            RefreshFolderStatus(ct);

            // Copies a file or a whole folder tree into the root, sanitising every child name with
            // SafeName.
            async Task CopyComplete(string source, string target)
            {
                ct.ThrowIfCancellationRequested();
                // A shortcut or junction can point outside Flick. Never copy
                // or recurse into its target.
                if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Shortcuts and linked folders cannot be imported. Choose the original folder.");
                if (Directory.Exists(source))
                {
                    Directory.CreateDirectory(target);
                    foreach (var child in Directory.EnumerateFileSystemEntries(source))
                        await CopyComplete(child, Path.Combine(target, WorkspaceState.SafeName(Path.GetFileName(child))));
                    return;
                }
                // The temporary file sits in the target's own folder so the final move is a rename
                // on the same volume.
                var temp = Path.Combine(Path.GetDirectoryName(target)!, ".flick-import-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                    await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        await input.CopyToAsync(output, ct);
                    // Preserve the source's last-write time on the committed
                    // file. Import registers the baseline from this timestamp,
                    // so a later remote listing cannot look like a local edit.
                    File.SetLastWriteTimeUtc(temp, File.GetLastWriteTimeUtc(source));
                    // Moving without overwrite throws if the target appeared meanwhile, rather
                    // than replacing it.
                    File.Move(temp, target, false);
                    // An explicit user copy overrides a stop marker left by a
                    // previous incomplete Stop operation.
                    _state.IgnoredPaths.Remove(Path.GetRelativePath(RootPath, target));
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }

            foreach (var source in sources)
            {
                // Trimming the trailing separator makes "C:\x\Photos\" yield the name "Photos".
                var name = WorkspaceState.SafeName(Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar)));
                var target = Path.Combine(destination, name);
                int suffix = 2;
                // True when dragging a cloud item back onto its own folder:
                // nothing to copy, just unmark the subtree so the scanner
                // resumes managing it.
                string fullSource = Path.GetFullPath(source);
                // Dropping an item onto its own location only clears ignore markers for it and its
                // subtree.
                if (fullSource.Equals(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                {
                    string selectedRelative = Path.GetRelativePath(RootPath, fullSource);
                    _state.IgnoredPaths.RemoveAll(p => p == selectedRelative
                        || p.StartsWith(selectedRelative + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                    continue;
                }
                // A folder cannot be imported into itself or its own subtree, which would recurse forever.
                if (Directory.Exists(source) && (Path.GetFullPath(destination) + Path.DirectorySeparatorChar).StartsWith(fullSource.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Choose a destination outside the folder you are importing.");
                // Name clashes get a counter, so "report.pdf" becomes "report (2).pdf", then
                // "report (3).pdf".
                while (File.Exists(target) || Directory.Exists(target))
                    target = Path.Combine(destination, $"{Path.GetFileNameWithoutExtension(name)} ({suffix++}){Path.GetExtension(name)}");
                await CopyComplete(source, target);
            }
            // Queue the imported items right away instead of waiting for the
            // settle delay of ordinary local changes.
            try { await ScanLocalAsync(ct, readyImports: true); }
            finally { Save(); }
            // Wakes the loop so the queued uploads start without waiting for the next tick.
            Wake();
        }
        finally { _importCts = null; _gate.Release(); }
        Changed?.Invoke();
    }

    /// <summary>Records a locked or otherwise blocked drag without stopping
    /// the rest of the selection. The local file is intentionally untouched.</summary>
    public void ReportBlockedUpload(string path, string reason)
    {
        ActivityLog?.Log("blocked", Path.GetFileName(path), Directory.Exists(path) ? "folder" : "file", reason, _tenant);
        Changed?.Invoke();
    }

    /// <summary>Forces authoritative folder/file/group metadata from Flick.</summary>
    public async Task RefreshAllMetadataAsync()
    {
        await _gate.WaitAsync();
        try { _forceFullRefresh = true; _authenticationBlocked = false; _lastRemote = DateTime.MinValue; }
        finally { _gate.Release(); }
        Interlocked.Exchange(ref _scanNeeded, 1);
        Wake();
        Changed?.Invoke();
    }

    /// <summary>
    /// Requeues every active row, or only the one with the given ID, clearing errors, back-off and
    /// attempt counts. Rows not yet accepted by the server take the file's current size and time as
    /// their new baseline.
    /// </summary>
    public async Task RetryAsync(string? id = null)
    {
        await _gate.WaitAsync();
        try
        {
            foreach (var row in _state.Uploads.Where(u => !u.Cancelled && (id is null || u.Id == id)))
            {
                var path = Full(row.RelativePath);
                if (row.ServerFileId is null && File.Exists(path))
                { row.SizeBytes = new FileInfo(path).Length; row.LastWriteTicks = File.GetLastWriteTimeUtc(path).Ticks; }
                row.Status = "Queued"; row.Error = null; row.NextAttempt = DateTime.MinValue;
                row.TransientAttempts = 0;
            }
            _authenticationBlocked = false;
            _lastRemote = DateTime.MinValue;
            Save();
        }
        finally { _gate.Release(); }
        Interlocked.Exchange(ref _scanNeeded, 1);
        Wake();
        Changed?.Invoke();
    }

    /// <summary>
    /// Only flags a scan and does not wake the loop, so a burst of events is handled within the
    /// next five-second tick.
    /// </summary>
    private void LocalChanged(object sender, FileSystemEventArgs args)
    {
        // ShellFolder writes these sidecars while rebuilding folder icons.
        // They are not user files and must not create an upload loop.
        if (FolderSyncStatus.IsMetadata(Path.GetFileName(args.FullPath))) return;
        // Change events on folders only report metadata of the folder itself, so they do not need
        // a scan.
        if (args.ChangeType == WatcherChangeTypes.Changed && Directory.Exists(args.FullPath)) return;
        Interlocked.Exchange(ref _scanNeeded, 1);
    }
    /// <summary>
    /// The count check avoids most releases past the maximum; the catch covers two callers racing
    /// past it.
    /// </summary>
    private void Wake() { try { if (_wake.CurrentCount == 0) _wake.Release(); } catch (SemaphoreFullException) { } }

    /// <summary>Ignores a destination folder and stops the uploads queued under it.</summary>
    private void StopDestination(string relative)
    {
        if (!_state.IgnoredPaths.Contains(relative, StringComparer.OrdinalIgnoreCase))
            _state.IgnoredPaths.Add(relative);
        foreach (var active in _state.Uploads.Where(u => !u.Cancelled && UploadRetryPolicy.IsWithin(u.RelativePath, relative)))
        {
            active.Cancelled = true; active.Error = null;
            ActivityLog?.Log("skipped", Path.GetFileName(active.RelativePath), "file", "The destination folder was removed. Local files are kept.", _tenant);
        }
    }

    /// <summary>
    /// Raising the stop counter before cancelling keeps the queue loop from starting another row
    /// while this waits for the gate.
    /// </summary>
    public async Task StopTransfersAsync(string relative, bool folder = false)
    {
        Interlocked.Increment(ref _queueStopRequests);
        _uploadCts?.Cancel();
        _importCts?.Cancel();
        await _gate.WaitAsync();
        try
        {
            Full(relative);
            // A folder stop cancels every row inside it; a file stop matches the path exactly,
            // case-insensitively.
            foreach (var item in _state.Uploads.Where(u => folder ? UploadRetryPolicy.IsWithin(u.RelativePath, relative)
                : u.RelativePath.Equals(relative, StringComparison.OrdinalIgnoreCase)))
                item.Cancelled = true;
            // The ignore marker keeps the next scan from queuing the same path again.
            if (!_state.IgnoredPaths.Contains(relative, StringComparer.OrdinalIgnoreCase)) _state.IgnoredPaths.Add(relative);
            Save(); _folderStatusNeeded = true;
        }
        finally { Interlocked.Decrement(ref _queueStopRequests); _gate.Release(); }
        Wake(); Changed?.Invoke();
    }

    /// <summary>
    /// Clears back-off for rows waiting on the network and forces a remote refresh, so work resumes
    /// at once when connectivity returns.
    /// </summary>
    public async Task ConnectionAvailableAsync()
    {
        await _gate.WaitAsync();
        try
        {
            foreach (var upload in _state.Uploads.Where(u => !u.Cancelled && u.Status is "Offline" or "Waiting to retry"))
            { upload.NextAttempt = DateTime.MinValue; upload.Status = "Queued"; upload.Error = null; }
            _lastRemote = DateTime.MinValue;
            Save();
        }
        finally { _gate.Release(); }
        Wake();
    }
    /// <summary>
    /// Rebuilds the Windows connection: disposes the cloud engine, marks a rebuild when the
    /// registration is gone, registers again and connects a new engine, then forces refresh and
    /// scan.
    /// </summary>
    public async Task ReconnectAsync()
    {
        Interlocked.Increment(ref _queueStopRequests);
        _uploadCts?.Cancel();
        await _gate.WaitAsync();
        try
        {
            _cloud?.Dispose();
            // A trusted local manifest without the registry value is the
            // normal state after Windows removes the sync root registration.
            // Mark that explicitly so an offline (empty) snapshot still restores.
            if (SyncRootRegistrar.GetRegisteredPath(_registrationId) is null)
            {
                _state.RebuildMissingPlaceholders = true;
                _forceFullRefresh = true;
                Save();
            }
            await SyncRootRegistrar.RegisterAsync(_registrationId, _displayName, RootPath);
            _cloud = new CloudSyncEngine(RootPath, DownloadFileAsync, DownloadStreamAsync, _log);
            _cloud.Connect();
            _authenticationBlocked = false;
            _lastRemote = DateTime.MinValue;
            Interlocked.Exchange(ref _scanNeeded, 1);
        }
        finally { Interlocked.Decrement(ref _queueStopRequests); _gate.Release(); }
        Wake();
        Changed?.Invoke();
    }

    /// <summary>Converts in-sync cloud files back to online-only. Pinned,
    /// queued, ignored and locally edited files are kept local; files that
    /// cannot be read are skipped.</summary>
    public Task<(int Freed, int Local, int Skipped)> FreeLocalSpaceAsync()
    {
        var snapshot = Snapshot;
        return Task.Run(() =>
        {
            int freed = 0, local = 0, skipped = 0;
            // A replacement upload is the only durable local bytes for that
            // item until the server accepts it. A new-file request may have no
            // server ID yet, so guard every queued row.
            var queued = snapshot.Uploads.Where(upload => !upload.Cancelled)
                .Select(upload => upload.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var item in snapshot.Items.Where(i => !i.IsFolder))
            {
                try
                {
                    var path = Full(item.RelativePath);
                    if (!File.Exists(path)) continue;
                    // Already online-only with no local bytes: nothing to free.
                    if (LocalFiles.OnlineOnly(path) && LocalFiles.AllocatedBytes(path) == 0) continue;
                    // A file stays local when it is pinned, queued, ignored, edited, or not
                    // confirmed in sync by Windows.
                    if (LocalFiles.PinnedInTree(path, snapshot.RootPath) || queued.Contains(item.RelativePath) || IsIgnored(item.RelativePath)
                        || Dirty(item, path) || LocalFiles.InSync(path) != true)
                    { local++; continue; }
                    LocalFiles.FreeSpace(path); freed++;
                }
                catch (IOException) { skipped++; }
                catch (UnauthorizedAccessException) { skipped++; }
                catch (System.Runtime.InteropServices.COMException) { skipped++; }
            }
            return (freed, local, skipped);
        });
    }

    /// <summary>
    /// Cancels every row, ignores every queued path so the next scan does not requeue it, and
    /// releases all leases, ignoring release failures.
    /// </summary>
    public async Task ClearQueueAsync()
    {
        Interlocked.Increment(ref _queueStopRequests);
        _uploadCts?.Cancel(); _importCts?.Cancel();
        await _gate.WaitAsync();
        try { foreach (var row in _state.Uploads) { row.Cancelled = true; _state.IgnoredPaths.Add(row.RelativePath); } foreach (var lease in _state.ImportLeases.ToList()) { try { await _api.RequestAsync<JsonElement>("POST", "/api/transfers/lease", new { action = "release", leaseId = lease.LeaseId }); } catch { } } _state.ImportLeases.Clear(); Save(); }
        finally { Interlocked.Decrement(ref _queueStopRequests); _gate.Release(); }
        Changed?.Invoke();
    }

    /// <summary>Removes only terminal rows the user explicitly cleared via history.</summary>
    public async Task<int> ClearStoppedItemsAsync()
    {
        await _gate.WaitAsync();
        try
        {
            int removed = _state.ClearStoppedUploads();
            Save();
            int resolved = removed + (ActivityLog?.ClearStoppedEntries(_tenant) ?? 0);
            Changed?.Invoke();
            return resolved;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Keeps a local edit that Flick would otherwise overwrite.</summary>
    public async Task SaveCopyAsync(string id)
    {
        await _gate.WaitAsync();
        try
        {
            var pending = _state.Uploads.First(u => u.Id == id);
            await new DesktopUploader(_api).CancelAsync(pending);
            var original = Full(pending.RelativePath);
            var copy = Path.GetFileNameWithoutExtension(original) + " (local edit " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ")" + Path.GetExtension(original);
            var target = Path.Combine(Path.GetDirectoryName(original)!, copy);
            File.Copy(original, target);
            var tracked = _state.Items.FirstOrDefault(i => i.Id == pending.ReplaceFileId);
            if (tracked is not null)
            {
                _state.Items.Remove(tracked);
                Recover(original, "Saved edit copy");
            }
            pending.Cancelled = true;
            QueueUpload(new TrackedItem { GroupId = pending.GroupId, ParentId = pending.FolderId, RelativePath = Path.GetRelativePath(RootPath, target) }, target, false);
            _lastRemote = DateTime.MinValue; Save();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Checks the path and each ancestor, so "G\A\b.txt" is ignored when "G\A\b.txt", "G\A" or "G"
    /// is listed.
    /// </summary>
    private bool IsIgnored(string relative)
    {
        for (var current = relative; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)!)
            if (_ignoredIndex.Contains(current)) return true;
        return false;
    }
    /// <summary>
    /// Every relative path is turned into a full path through WithinRoot before use.
    /// </summary>
    private string Full(string relative) => WorkspaceState.WithinRoot(RootPath, relative);

    private static bool AvailableForSync(string path)
    {
        // Opening with read sharing fails while another process still writes the file.
        try { using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); return true; }
        catch (IOException) { return false; } // still copying - try again on the next loop
    }

    /// <summary>
    /// Only the tracked size is passed; LocalFiles decides what counts as a local change.
    /// </summary>
    private static bool Dirty(TrackedItem item, string path)
        => LocalFiles.HasLocalChanges(path, item.SizeBytes);

    /// <summary>
    /// Same lookup as the scanner's LocalParent, but searching all tracked items: a tracked folder
    /// gives its group and ID, otherwise a group name match gives the group with no parent.
    /// </summary>
    public (string? groupId, string? parentId) ResolveParent(string path)
    {
        var parent = Path.GetRelativePath(RootPath, Path.GetDirectoryName(path)!);
        var folder = _state.Items.FirstOrDefault(i => i.IsFolder && i.RelativePath.Equals(parent, StringComparison.OrdinalIgnoreCase));
        return folder is null ? (_groups.FirstOrDefault(g => g.Name.Equals(parent, StringComparison.OrdinalIgnoreCase))?.Id, null) : (folder.GroupId, folder.Id);
    }

    public TrackedItem? FindItem(string path)
        => _snapshot.Items.FirstOrDefault(i => Full(i.RelativePath).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

    private void Recover(string path, string reason)
    {
        // Each recovery goes into a new folder under the local application data directory, per
        // tenant, named with local time to the millisecond.
        var recover = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flick", "Recovered", _tenant, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(recover);
        File.Move(path, Path.Combine(recover, Path.GetFileName(path)));
        ActivityLog?.Log("synced", Path.GetFileName(path), "file", reason + ". Local copy kept in Recovery.", _tenant);
    }

    private void Save()
    {
        lock (_stateLock)
        {
            // The pause flag is copied into state on every save, so it persists with any other
            // change.
            _state.Paused = Paused;
            _ignoredIndex = _state.IgnoredPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The store's returned copy becomes the snapshot that gate-free readers use.
            _snapshot = _store!.Save(_state);
        }
    }
    private void AddTraffic(long bytes, bool upload, bool complete = true)
    {
        lock (_stateLock)
        {
            // Traffic is bucketed by UTC calendar day, keyed as year-month-day.
            var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (!_state.Traffic.TryGetValue(day, out var counter)) _state.Traffic[day] = counter = new();
            if (upload)
            {
                // Each upload adds its size and one file to today's bucket and to the lifetime
                // total.
                counter.Uploaded += bytes; counter.UploadedFiles++; _state.UploadedBytes += bytes;
            }
            else
            {
                // DownloadedBytes is progress across the whole queue. File
                // *count* moves only after the hydration request finishes.
                counter.Downloaded += bytes; if (complete) counter.DownloadedFiles++; _state.DownloadedBytes += bytes;
            }
        }
    }
    /// <summary>
    /// Hydrates a placeholder into a new file in the system temp folder and returns its path; going
    /// through DownloadStreamAsync keeps download counts and completion handling the same.
    /// </summary>
    private async Task<string> DownloadFileAsync(string identity)
    {
        await using var stream = (await DownloadStreamAsync(identity)).Stream;
        var temp = Path.Combine(Path.GetTempPath(), "flick-" + Guid.NewGuid().ToString("N"));
        await using var file = File.Create(temp);
        await stream.CopyToAsync(file);
        return temp;
    }

    /// <summary>
    /// Opens a streaming download for a placeholder identity and counts it as active until the
    /// stream finishes, is disposed or fails. The returned stream owns the response and client and
    /// adds bytes to the session counter as they are read.
    /// </summary>
    private async Task<(Stream Stream, long ContentLength)> DownloadStreamAsync(string identity)
    {
        Interlocked.Increment(ref _activeDownloads);
        Changed?.Invoke();
        // Completion runs once, whether the stream finishes, is disposed
        // early or the request fails.
        int completed = 0;
        void Complete(long? bytes, bool complete)
        {
            // The exchange guarantees the active count drops once even if completion is reported
            // twice.
            if (Interlocked.Exchange(ref completed, 1) != 0) return;
            Interlocked.Decrement(ref _activeDownloads);
            // A failure completes with no byte count, so no traffic is queued for it.
            if (bytes is { } finished)
                _downloads.Enqueue((finished, identity.StartsWith("file:") ? identity[5..] : identity, complete));
            Changed?.Invoke();
        }
        HttpClient? http = null;
        HttpResponseMessage? response = null;
        try
        {
            var id = identity.StartsWith("file:") ? identity[5..] : identity;
            var url = await _api.DownloadUrlAsync(id);
            // A separate client per download with a two-hour timeout, and header-only completion
            // so large bodies stream instead of buffering.
            http = new HttpClient { Timeout = TimeSpan.FromHours(2) };
            response = await http.GetAsync(url.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var source = await response.Content.ReadAsStreamAsync();
            var owned = new OwnedDownloadStream(source, response, http,
                bytes => Interlocked.Add(ref _sessionDownloadBytes, bytes),
                (bytes, complete) => Complete(bytes, complete));
            // A missing Content-Length is reported as 0.
            return (owned, response.Content.Headers.ContentLength ?? 0);
        }
        catch
        {
            // On failure the engine still owns the response and client, so it disposes them before
            // rethrowing.
            response?.Dispose();
            http?.Dispose();
            Complete(null, false);
            throw;
        }
    }

    /// <summary>
    /// Sets both fields before raising Changed, so listeners see a matching pair.
    /// </summary>
    private void SetStatus(string status, string? error = null) { Status = status; Error = error; Changed?.Invoke(); }
    /// <summary>
    /// Unparseable timestamps fall back to the current UTC time instead of throwing.
    /// </summary>
    private static DateTime ParseDate(string value) => DateTime.TryParse(value, out var parsed) ? parsed.ToUniversalTime() : DateTime.UtcNow;

    private static IEnumerable<string> Walk(string directory) => FolderSyncStatus.Walk(directory);
    /// <summary>
    /// Folder status receives each group's ID mapped to its safe folder name.
    /// </summary>
    private void RefreshFolderStatus(CancellationToken ct = default) => FolderSyncStatus.Refresh(_state, _groups.ToDictionary(g => g.Id, g => WorkspaceState.SafeName(g.Name)), _log, ct);

    /// <summary>
    /// Lowercases the extension, so ".JPG" gives "image/jpeg"; unknown or missing extensions give
    /// "application/octet-stream".
    /// </summary>
    public static string Mime(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".jpg" || extension == ".jpeg") return "image/jpeg";
        if (extension == ".png") return "image/png";
        if (extension == ".gif") return "image/gif";
        if (extension == ".webp") return "image/webp";
        if (extension == ".heic") return "image/heic";
        if (extension == ".heif") return "image/heif";
        if (extension == ".tif" || extension == ".tiff") return "image/tiff";
        if (extension == ".psd") return "image/vnd.adobe.photoshop";
        if (extension == ".ai") return "application/illustrator";
        if (extension == ".eps") return "application/postscript";
        if (extension == ".svg") return "image/svg+xml";
        if (extension == ".pdf") return "application/pdf";
        if (extension == ".txt") return "text/plain";
        if (extension == ".zip") return "application/zip";
        if (extension == ".mp4") return "video/mp4";
        if (extension == ".mov") return "video/quicktime";
        if (extension == ".mp3") return "audio/mpeg";
        if (extension == ".docx") return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        if (extension == ".xlsx") return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        return "application/octet-stream";
    }

    /// <summary>
    /// Every two minutes renews each saved lease while an import runs or active rows remain under
    /// its folder. A failed renewal cancels the running import and upload and reports the problem.
    /// </summary>
    private async Task KeepLeasesAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Renewing every two minutes keeps the server lease alive
                // even when one request is delayed.
                await Task.Delay(TimeSpan.FromMinutes(2), ct);
                // Reads the snapshot rather than live state, since this loop never takes the gate.
                foreach (var lease in _snapshot.ImportLeases)
                    if (_importCts is not null || _snapshot.Uploads.Any(u => !u.Cancelled && u.RelativePath.StartsWith(lease.RelativePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    {
                        try { await _api.RequestAsync<JsonElement>("POST", "/api/transfers/lease", new { action = "renew", leaseId = lease.LeaseId }); }
                        catch (Exception ex)
                        {
                            _importCts?.Cancel(); _uploadCts?.Cancel();
                            SetStatus("Needs attention", "The transfer could not be protected. " + ex.Message);
                        }
                    }
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Stops everything, waits for both loops and any cover refresh, then saves, checkpoints and
    /// disposes the store under the gate, so no pass can save after the store is gone.
    /// </summary>
    public async Task StopAsync()
    {
        Stop();
        if (_loop is not null)
        {
            try { await _loop; }
            catch (OperationCanceledException) { }
        }
        if (_leaseLoop is not null) try { await _leaseLoop; } catch (OperationCanceledException) { }
        await _coverRefresh.Completion;
        await _gate.WaitAsync();
        try { if (!string.IsNullOrEmpty(_state.RootPath)) { Save(); _store?.Checkpoint(_state); } _store?.Dispose(); _store = null; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Synchronous and non-waiting: it disposes the watcher and cloud engine and cancels all
    /// tokens, leaving StopAsync to await the loops.
    /// </summary>
    public void Stop()
    {
        _watcher?.Dispose();
        _watcher = null;
        _stopping = true;
        _cts?.Cancel(); _uploadCts?.Cancel(); _importCts?.Cancel();
        _cloud?.Dispose();
        _cloud = null;
    }

    /// <summary>
    /// Stops the engine first, then removes the Windows registration for this root.
    /// </summary>
    public void Unregister()
    {
        Stop();
        SyncRootRegistrar.Unregister(_registrationId, _displayName);
    }

    public void Dispose() => Stop();
}
