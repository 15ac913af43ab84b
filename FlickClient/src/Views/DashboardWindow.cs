/*
 * Drives a dashboard window from a one-second timer. Each tick, and each selection, filter,
 * visibility or workspace-list change, calls Refresh, which reads the selected workspace's engine
 * snapshot (or demo data in preview mode) and rewrites the status, speed graph, paged transfer
 * list, traffic statistics and storage figures. Refresh caches the filtered rows and the traffic
 * view against the snapshot object, the activity log revision and the filter settings, and it
 * patches the bound row collection in place. Slow work such as the storage scan, freeing space and
 * clearing stopped items runs asynchronously behind busy flags, which Refresh reads to disable
 * buttons.
 */
using FlickClient.CloudProvider;
using FlickClient.Core.Config;
using FlickClient.Core.Sync;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using FlickClient.ViewModels;
namespace FlickClient.Views;

public partial class DashboardWindow : Window
{
    /// <summary>
    /// Byte counters seen on the previous tick; each tick's speed is the difference from these, so
    /// with a one-second timer the result is bytes per second.
    /// </summary>
    long _lastUp, _lastDown;
    /// <summary>
    /// Tenant shown on the previous Refresh; a mismatch means the user switched workspaces and the
    /// per-workspace state must be reset.
    /// </summary>
    string? _previousTenant;
    /// <summary>
    /// Stays false until the constructor has wired everything, so selection events raised while the
    /// XAML loads or while the first workspace is selected do not call Refresh early.
    /// </summary>
    bool _ready;
    /// <summary>
    /// Preview mode substitutes demo data for the engine snapshot and keeps workspace actions
    /// enabled even with no engine.
    /// </summary>
    readonly bool _preview;
    int _pageIndex;
    /// <summary>
    /// Time of the last local storage scan; setting it to MinValue forces a rescan on the next
    /// Refresh that has the Storage tab open.
    /// </summary>
    DateTime _lastStorage;
    /// <summary>
    /// Set while a storage scan or free-space run is in progress, so the two never overlap and the
    /// button stays disabled.
    /// </summary>
    bool _storageBusy;
    /// <summary>
    /// Snapshot objects that the cached rows and traffic view were built from, compared by
    /// reference; setting one to null forces that view to rebuild.
    /// </summary>
    WorkspaceState? _rowsState, _trafficState;
    bool _clearingStopped;
    /// <summary>
    /// Both are read fresh from the picker on every use, so code that spans an await copies them
    /// into locals first.
    /// </summary>
    WorkspaceInfo? Workspace => WorkspacePicker.SelectedItem as WorkspaceInfo;
    SyncEngine? Engine => Workspace is null ? null : App.TrayViewModel.Engine(Workspace.Tenant);
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Rolling window of at most 60 per-tick speed samples, the oldest first, which feeds the two
    /// graph lines.
    /// </summary>
    readonly List<(double Up, double Down)> _speeds = [];
    /// <summary>
    /// Bound once to TransfersList and only edited in place, never replaced.
    /// </summary>
    readonly System.Collections.ObjectModel.ObservableCollection<TransferRow> _rows = new();
    /// <summary>
    /// The revision, filter key and period start out unset, so the first Refresh builds both cached
    /// views.
    /// </summary>
    long _activityRevision = -1;
    string _rowFilter = "";
    List<TransferRow> _filteredRows = [];
    int _trafficPeriod = -1;

    public DashboardWindow(bool preview = false)
    {
        // The picker is bound to the app's shared workspace collection, so workspaces added or
        // removed elsewhere show up here.
        _preview = preview; InitializeComponent(); TransfersList.ItemsSource = _rows; WorkspacePicker.ItemsSource = App.TrayViewModel.Workspaces;
        if (WorkspacePicker.Items.Count > 0) WorkspacePicker.SelectedIndex = 0;
        // _ready is set only after the initial selection, and Refresh is then called once directly
        // so the window is filled before the first tick.
        _timer.Tick += (_, _) => Refresh(); _timer.Start(); _ready = true; Refresh();
        // The timer runs only while the window is visible, and showing it again refreshes at once
        // instead of waiting a second.
        IsVisibleChanged += (_, _) => { if (IsVisible) { _timer.Start(); Refresh(); } else _timer.Stop(); };
        // SelectionChanged bubbles up from the ComboBoxes and ListViews inside the tabs, so only a
        // change raised by the tab control itself counts as a tab switch.
        DashboardTabs.SelectionChanged += (_, e) => { if (_ready && ReferenceEquals(e.OriginalSource, DashboardTabs)) Refresh(); };
        // Closing only hides the window; quitting goes through Exit_Click.
        Closing += (_, e) => { e.Cancel = true; Hide(); };
        App.TrayViewModel.Workspaces.CollectionChanged += (_, _) =>
        {
            // When the selected workspace is removed, or the first one is added, the first
            // remaining entry is selected.
            if (WorkspacePicker.SelectedIndex < 0 && WorkspacePicker.Items.Count > 0) WorkspacePicker.SelectedIndex = 0;
            Refresh();
        };
    }
    void Workspace_Changed(object s, SelectionChangedEventArgs e) { if (_ready) Refresh(); }
    /// <summary>
    /// Any filter change returns to page one and drops the cached rows; the Statistics range box
    /// also uses this handler, and Refresh notices that change through _trafficPeriod.
    /// </summary>
    void Filter_Changed(object s, RoutedEventArgs e) { if (_ready) { _pageIndex = 0; _rowsState = null; Refresh(); } }
    /// <summary>
    /// No bounds check is made here; Refresh writes back whatever page index ActivityPage reports.
    /// </summary>
    void Previous_Click(object s, RoutedEventArgs e) { _pageIndex--; Refresh(); }
    void Next_Click(object s, RoutedEventArgs e) { _pageIndex++; Refresh(); }
    /// <summary>
    /// Rebuilds the whole window from current state. It is called every second and after almost
    /// every action, so expensive parts are cached or throttled.
    /// </summary>
    void Refresh()
    {
        var connected = Workspace is not null;
        WorkspacePicker.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        ConnectWorkspaceButton.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        AddWorkspaceButton.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        StatusIcon.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        WorkspaceMenu.IsEnabled = connected;
        // Preview mode enables workspace actions without an engine; otherwise a workspace with no
        // engine yet keeps them disabled.
        var workspaceActions = connected && (_preview || Engine is not null); UploadButton.IsEnabled = UploadMenuItem.IsEnabled = workspaceActions; PauseButton.IsEnabled = RecoveryButton.IsEnabled = ExplorerButton.IsEnabled = workspaceActions;
        // With no workspace, every display and cache is reset so nothing from an earlier workspace
        // lingers.
        if (Workspace is null)
        {
            StatusLabel.Text = "Add a workspace to get started."; StatusLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            Notice.Visibility = Visibility.Collapsed;
            StoppedPanel.Visibility = Visibility.Collapsed;
            _rows.Clear(); _speeds.Clear(); _previousTenant = null; _rowsState = null; _trafficState = null; _filteredRows.Clear(); PageLabel.Text = "No transfers";
            PreviousPage.IsEnabled = NextPage.IsEnabled = false; FreeSpaceButton.IsEnabled = false;
            LocalBytes.Text = "0 B"; CloudBytes.Text = "0 B"; CloudQuota.Text = ""; CloudProgress.Value = 0; TrafficChart.ItemsSource = null; UploadSpeed.Text = DownloadSpeed.Text = "0 B/s"; ActiveCount.Text = "0 queued transfers"; UploadLine.Points.Clear(); DownloadLine.Points.Clear(); FooterText.Text = ""; TrafficTotals.Text = "No workspace connected."; TrafficList.ItemsSource = null; LocalPath.Text = "";
            LocalSummary.Text = "Add a workspace to view local storage.";
            return;
        }

        // Before an engine exists, the status stored on the workspace is shown instead.
        var syncStatus = Engine?.Status ?? Workspace.Status;
        var engineError = Engine?.Error;
        // Any uncancelled upload that is queued or uploading counts as transferring, even if the
        // engine's own flag is false.
        var transferring = Engine?.IsTransferring == true || (Engine?.Snapshot.Uploads.Any(u => !u.Cancelled && (u.Status == "Queued" || u.Status == "Uploading")) ?? false);
        var status = WorkspaceSyncStatus.Describe(syncStatus, Engine?.Paused ?? false, transferring, engineError);
        StatusLabel.Text = status.Text;
        StatusLabel.SetResourceReference(TextBlock.ForegroundProperty, status.State switch { WorkspaceSyncState.Current => "SuccessBrush", WorkspaceSyncState.Paused => "PausedBrush", WorkspaceSyncState.Problem => "ErrorBrush", _ => "UploadBrush" });
        StatusIcon.Data = Geometry.Parse(status.State switch { WorkspaceSyncState.Current => "M2,8 L6,12 L14,3", WorkspaceSyncState.Paused => "M5,1 L11,1 L15,5 L15,11 L11,15 L5,15 L1,11 L1,5 Z M5,8 L11,8", WorkspaceSyncState.Problem => "M8,1 L15,14 L1,14 Z M8,5 L8,9 M8,11 L8,11.2", _ => "M3,1 L13,1 M3,15 L13,15 M4,1 L4,5 L8,8 L12,5 L12,1 M4,15 L4,11 L8,8 L12,11 L12,15" });
        // The notice is shown for this sign-in status or for any engine error; the sign-in text
        // takes precedence over the error text.
        var authenticationProblem = syncStatus == "Sign-in needed";
        Notice.Visibility = authenticationProblem || engineError is not null ? Visibility.Visible : Visibility.Collapsed;
        ReconnectNoticeButton.Visibility = authenticationProblem ? Visibility.Visible : Visibility.Collapsed;
        // The groups button appears only when the error text mentions "group", in any letter case.
        ManageGroupsNoticeButton.Visibility = engineError?.Contains("group", StringComparison.OrdinalIgnoreCase) == true ? Visibility.Visible : Visibility.Collapsed;
        NoticeText.Text = authenticationProblem
            ? "Flick needs you to sign in again. Local files and queued uploads are kept."
            : engineError;

        PauseLabel.Text = Engine?.Paused == true ? "Resume" : "Pause";
        PauseIcon.Data = Geometry.Parse(Engine?.Paused == true ? "M4,2 L13,8 L4,14 Z" : "M5,3 L5,13 M11,3 L11,13");
        // The snapshot reference is kept and compared later to decide whether the cached rows and
        // traffic must be rebuilt.
        var state = _preview ? DemoState() : Engine?.Snapshot ?? new WorkspaceState();
        // Upload bytes include the file in flight, so the graph moves during a long upload, not
        // only when it finishes.
        var up = state.UploadedBytes + (Engine?.TransferBytes ?? 0L);
        var down = Engine?.DownloadProgressBytes ?? state.DownloadedBytes;
        // After a workspace switch the baselines are set to the new counters, so the first sample
        // is zero rather than the gap between two workspaces' totals.
        if (_previousTenant != Workspace.Tenant) { _speeds.Clear(); _lastUp = up; _lastDown = down; _previousTenant = Workspace.Tenant; _pageIndex = 0; _lastStorage = DateTime.MinValue; LocalBytes.Text = "Checking…"; SpaceResult.Text = ""; }
        // Falling counters give zero, not a negative speed. For example, up rising from 10,000 to
        // 14,096 between ticks records 4,096 B/s.
        var upSpeed = Math.Max(0, up - _lastUp); var downSpeed = Math.Max(0, down - _lastDown); _lastUp = up; _lastDown = down;
        _speeds.Add((upSpeed, downSpeed)); if (_speeds.Count > 60) _speeds.RemoveAt(0);
        UploadSpeed.Text = WorkspaceInfo.Bytes(upSpeed) + "/s"; DownloadSpeed.Text = WorkspaceInfo.Bytes(downSpeed) + "/s";
        // The scale floor is 1024, so idle or tiny traffic does not fill the graph; canvas sizes
        // are at least 1 to avoid a zero size before layout.
        var max = Math.Max(1024, _speeds.Max(p => Math.Max(p.Up, p.Down))); var width = Math.Max(1, SpeedCanvas.ActualWidth); var height = Math.Max(1, SpeedCanvas.ActualHeight);
        // Sample i sits at width·i/59, so 60 samples span the full width. With width 590, sample
        // 10 lands at x=100; with height 60, a speed of 512 against max 1024 plots at y=30.
        UploadLine.Points = new PointCollection(_speeds.Select((p, i) => new Point(width * i / 59, height - p.Up / max * height)));
        DownloadLine.Points = new PointCollection(_speeds.Select((p, i) => new Point(width * i / 59, height - p.Down / max * height)));

        var activeQueue = state.Uploads.Where(u => !u.Cancelled).ToList();
        // Cancelled uploads plus all of this workspace's "skipped" log entries, with no
        // history-period filter applied.
        var stoppedEntries = state.Uploads.Count(upload => upload.Cancelled) + App.TrayViewModel.ActivityLog.GetEntries().Count(entry => entry.Tenant == Workspace.Tenant && entry.Action == "skipped");
        StoppedPanel.Visibility = stoppedEntries > 0 ? Visibility.Visible : Visibility.Collapsed;
        StoppedCount.Text = $"Stopped items · {stoppedEntries:N0} entries";
        ClearStoppedButton.IsEnabled = !_clearingStopped;
        ClearStoppedButton.Content = _clearingStopped ? "Clearing stopped items…" : "Clear stopped items…";
        // Counts uploads currently uploading plus the engine's active downloads; pending counts
        // every uncancelled upload.
        var active = activeQueue.Count(u => u.Status == "Uploading") + (Engine?.ActiveDownloads ?? 0);
        // Today's traffic is keyed by the UTC date in yyyy-MM-dd form, the same format the traffic
        // dictionary uses.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd"); var day = state.Traffic.GetValueOrDefault(today);
        ActiveCount.Text = $"{active} active · {activeQueue.Count} pending · {(day?.UploadedFiles ?? 0) + (day?.DownloadedFiles ?? 0)} recorded today";
        // The cache key includes the current text brush because row brushes are stored as strings,
        // so a theme change forces rows to be rebuilt with new colors.
        var rowFilter = Workspace.Tenant + "|" + SearchInput.Text + "|" + StatusFilter.SelectedIndex + "|" + HistoryPeriod.SelectedIndex + "|" + Brush("TextBrush");
        // Rows are rebuilt only when the snapshot object, the activity log revision or the filter
        // key changes; otherwise the cached filtered list is paged again.
        if (!ReferenceEquals(_rowsState, state) || _activityRevision != App.TrayViewModel.ActivityLog.Revision || _rowFilter != rowFilter)
        {
            // Queued uploads come first, marked pending, and show their error in place of the path
            // when they have one.
            var rows = activeQueue.Select(p => new TransferRow(p.Id, Path.GetFileName(p.RelativePath), p.Error ?? p.RelativePath, p.Status, WorkspaceInfo.Bytes(p.SizeBytes), p.Status == "Uploading" && p.SizeBytes > 0 ? 100.0 * Engine!.TransferBytes / p.SizeBytes : 0, p.Status is "Queued" or "Uploading" ? "↑" : "!", p.Error is null ? Brush("UploadBrush") : Brush("ErrorBrush"), p.RelativePath, true, null, p.Error is not null)).ToList();
            // Grouping by Id keeps the first item for each Id, so duplicate Ids in the snapshot do
            // not make ToDictionary throw.
            var items = state.Items.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
            // History period indexes 0, 1 and 2 keep the last 1, 7 and 30 days; index 3 keeps
            // everything. Log actions map to the row statuses the filters below test.
            rows.AddRange(App.TrayViewModel.ActivityLog.GetEntries()
                .Where(e => e.Tenant == Workspace.Tenant && (HistoryPeriod.SelectedIndex == 3 || e.Timestamp >= DateTime.UtcNow.AddDays(HistoryPeriod.SelectedIndex == 0 ? -1 : HistoryPeriod.SelectedIndex == 1 ? -7 : -30)))
                .Select(e => { var item = e.ItemId is not null && items.TryGetValue(e.ItemId, out var found) ? found : null; var failed = e.Action is "error" or "blocked"; return new TransferRow(e.Id, e.ItemName, e.Detail ?? e.TimeAgo, failed ? "Needs attention" : e.Action == "resolved" ? "Resolved" : e.Action == "skipped" ? "Stopped" : "Completed", e.TimeAgo, failed ? 0 : 100, failed ? "!" : "✓", failed ? Brush("ErrorBrush") : Brush("SuccessBrush"), item?.RelativePath ?? "", false, item?.Id, failed); }));
            var search = SearchInput.Text.Trim();
            // The search matches name or detail case-insensitively; blank or whitespace-only input
            // matches every row.
            if (search != "") rows = rows.Where(r => r.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || r.Detail.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
            // Status filter 1 keeps queued uploads, 2 keeps completed or resolved history, and 3
            // keeps failure statuses.
            if (StatusFilter.SelectedIndex == 1) rows = rows.Where(r => r.Pending).ToList();
            if (StatusFilter.SelectedIndex == 2) rows = rows.Where(r => r.Status is "Completed" or "Resolved").ToList();
            if (StatusFilter.SelectedIndex == 3) rows = rows.Where(r => r.Status is "Needs attention" or "Failed" or "Conflict" or "Access removed").ToList();
            _filteredRows = rows;
            _rowsState = state;
            _activityRevision = App.TrayViewModel.ActivityLog.Revision;
            _rowFilter = rowFilter;
        }
        var page = ActivityPage<TransferRow>.From(_filteredRows, _pageIndex);
        // _pageIndex takes the index the page reports, so any adjustment From makes carries over
        // to the next Previous or Next.
        _pageIndex = page.Index; PageLabel.Text = $"Showing {page.First:N0}–{page.Last:N0} of {page.Total:N0}"; PreviousPage.IsEnabled = page.Index > 0; NextPage.IsEnabled = page.Index + 1 < page.Pages;
        // Progress for the uploading row is recomputed every tick from the engine's transfer
        // totals, even when the cached rows were not rebuilt.
        var visible = page.Items.Select(row => row.Pending && row.Status == "Uploading" ? row with { Progress = Engine?.TransferTotal > 0 ? 100.0 * Engine.TransferBytes / Engine.TransferTotal : 0 } : row).ToList();
        // Diffs the visible page into _rows by Id instead of replacing the collection. For
        // example, [A,B,C] to [B,D]: B moves to 0 giving [B,A,C], D is inserted at 1 giving
        // [B,D,A,C], and the tail is trimmed to [B,D].
        for (var target = 0; target < visible.Count; target++)
        {
            var next = visible[target];
            var current = _rows.ToList().FindIndex(r => r.Id == next.Id);
            if (current < 0) _rows.Insert(target, next);
            else
            {
                if (current != target) _rows.Move(current, target);
                // Rows are replaced only when their values differ, so unchanged rows keep their
                // ListView containers.
                if (!Equals(_rows[target], next)) _rows[target] = next;
            }
        }
        while (_rows.Count > visible.Count) _rows.RemoveAt(_rows.Count - 1);
        FooterText.Text = $"{activeQueue.Count:N0} pending uploads · {Workspace.StorageText}";

        // The traffic view is rebuilt only when the snapshot object or the chosen range changes.
        if (!ReferenceEquals(_trafficState, state) || _trafficPeriod != TrafficRange.SelectedIndex)
        {
            var days = TrafficRange.SelectedIndex == 0 ? 7 : TrafficRange.SelectedIndex == 1 ? 30 : int.MaxValue;
            // Range 0 gives 7 days: the cutoff is today minus 6, so the window includes today. The
            // yyyy-MM-dd keys sort by date under ordinal comparison.
            var since = days == int.MaxValue ? "" : DateTime.UtcNow.Date.AddDays(1 - days).ToString("yyyy-MM-dd");
            var traffic = state.Traffic.Where(p => string.CompareOrdinal(p.Key, since) >= 0).OrderByDescending(p => p.Key).ToArray();
            TrafficTotals.Text = "Uploaded " + WorkspaceInfo.Bytes(traffic.Sum(p => p.Value.Uploaded)) + " · Downloaded " + WorkspaceInfo.Bytes(traffic.Sum(p => p.Value.Downloaded));
            TrafficList.ItemsSource = traffic.Select(p => new { Day = p.Key, Upload = WorkspaceInfo.Bytes(p.Value.Uploaded), Download = WorkspaceInfo.Bytes(p.Value.Downloaded) }).ToList();
            // The chart takes the newest 30 days and reverses them so bars run oldest to newest
            // from left to right.
            var chart = traffic.Take(30).Reverse().ToArray();
            // The floor of 1 avoids dividing by zero on an empty or all-zero range. Bar height is
            // 90·value/max, so 2 GB against a 4 GB peak gives 45.
            var chartMax = Math.Max(1, chart.Select(p => Math.Max(p.Value.Uploaded, p.Value.Downloaded)).DefaultIfEmpty(1).Max());
            // Day labels drop the year, leaving MM-dd, and appear only when there are ten or fewer
            // bars.
            TrafficChart.ItemsSource = chart.Select(p => new { UploadHeight = 90.0 * p.Value.Uploaded / chartMax, DownloadHeight = 90.0 * p.Value.Downloaded / chartMax, Label = chart.Length <= 10 ? p.Key[5..] : "", Tooltip = $"{p.Key} · ↑ {WorkspaceInfo.Bytes(p.Value.Uploaded)} · ↓ {WorkspaceInfo.Bytes(p.Value.Downloaded)}" }).ToArray();
            _trafficState = state;
            _trafficPeriod = TrafficRange.SelectedIndex;
        }
        LocalPath.Text = Engine?.RootPath ?? "Connecting…"; CloudBytes.Text = WorkspaceInfo.Bytes(Workspace.StorageUsedBytes); CloudQuota.Text = $"{Workspace.Name} · {WorkspaceInfo.Bytes(Workspace.StorageQuotaBytes)} plan";
        CloudProgress.Value = Math.Clamp(Workspace.StoragePercent, 0, 100); FreeSpaceButton.IsEnabled = Engine is not null && !_storageBusy;
        // Storage is rescanned only while the Storage tab is open, an engine exists, no storage
        // work is running, and at least 30 seconds have passed since the last scan.
        if (_preview) { LocalBytes.Text = "128 MB"; LocalSummary.Text = "12 downloaded files · 1,204 online only"; }
        else if (Equals(DashboardTabs.SelectedItem, LocalStorageTab) && Engine is not null && !_storageBusy && DateTime.UtcNow - _lastStorage > TimeSpan.FromSeconds(30)) _ = RefreshStorageAsync();
    }

    /// <summary>
    /// Scans the local folder on a worker thread and writes the totals back on the UI thread.
    /// </summary>
    async Task RefreshStorageAsync()
    {
        if (Engine is null || Workspace is null) return;
        // The engine, tenant and snapshot are captured before awaiting, because the selected
        // workspace may change while the scan runs.
        var engine = Engine; var tenant = Workspace.Tenant; var snapshot = engine.Snapshot; _storageBusy = true;
        try
        {
            var summary = await Task.Run(() => LocalStorageSummary.Read(engine.RootPath, snapshot));
            // The result is dropped if the user switched workspaces during the scan, so another
            // workspace's figures never appear.
            if (Workspace?.Tenant != tenant)
                return;

            LocalBytes.Text = WorkspaceInfo.Bytes(summary.Bytes);
            LocalSummary.Text = $"{summary.DownloadedFiles:N0} downloaded files · {summary.OnlineFiles:N0} online only"
                + (summary.UnavailableFiles > 0 ? $" · {summary.UnavailableFiles:N0} unavailable" : "");
            _lastStorage = DateTime.UtcNow;
        }
        catch (Exception exception) { LocalSummary.Text = exception.Message; _lastStorage = DateTime.UtcNow; }
        finally { _storageBusy = false; }
    }

    /// <summary>
    /// Asks for confirmation, then asks the engine to remove downloaded copies, sharing the busy
    /// flag with the storage scan.
    /// </summary>
    async void FreeSpace_Click(object sender, RoutedEventArgs e)
    {
        if (Engine is null || _storageBusy) return;
        if (MessageBox.Show("Remove downloaded copies from this PC? Pinned files and unsynced changes are kept. Files remain in Flick and download again when opened.", "Free Up Space", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var engine = Engine; var tenant = Workspace!.Tenant; _storageBusy = true; FreeSpaceButton.IsEnabled = false; SpaceResult.Text = "Freeing local space…";
        // The result text is shown only if the same workspace is still selected when the engine
        // finishes.
        try { var result = await engine.FreeLocalSpaceAsync(); if (Workspace?.Tenant == tenant) SpaceResult.Text = $"Freed {result.Freed:N0} files · kept {result.Local:N0} pinned or unsynced" + (result.Skipped > 0 ? $" · {result.Skipped:N0} busy or unavailable" : ""); }
        catch (Exception exception) { SpaceResult.Text = exception.Message; }
        finally { _storageBusy = false; _lastStorage = DateTime.MinValue; Refresh(); }
    }
    /// <summary>
    /// Converts a theme brush to its string form so it can be stored in a row and take part in row
    /// equality.
    /// </summary>
    string Brush(string resource) => ((Brush)FindResource(resource)).ToString()!;
    /// <summary>
    /// Fixed data for preview mode: upload and download totals, two queued uploads and one day of
    /// traffic keyed to today's UTC date.
    /// </summary>
    static WorkspaceState DemoState() => new() { UploadedBytes = 15L * 1024 * 1024 * 1024, DownloadedBytes = 8L * 1024 * 1024 * 1024, Uploads = [new PendingUpload { Id = "demo-upload", RelativePath = "Campaign\\Brand guidelines.pdf", SizeBytes = 5L * 1024 * 1024, Status = "Queued" }, new PendingUpload { Id = "demo-photo", RelativePath = "Photography\\Studio portraits.zip", SizeBytes = 1024L * 1024 * 1024, Status = "Queued" }], Traffic = new() { [DateTime.UtcNow.ToString("yyyy-MM-dd")] = new DailyTraffic { Uploaded = 5L * 1024 * 1024 * 1024, Downloaded = 2L * 1024 * 1024 * 1024 } } };
    void Add_Click(object s, RoutedEventArgs e) => new LoginWindow { Owner = this }.Show();
    void Reconnect_Click(object s, RoutedEventArgs e) { if (Workspace is not null) new LoginWindow(Workspace.Tenant) { Owner = this }.Show(); }
    void Explorer_Click(object s, RoutedEventArgs e) { if (Engine is { RootPath.Length: > 0 }) Open(Engine.RootPath); }
    /// <summary>
    /// The element's Tag holds a path relative to the workspace's base address; with no Tag the
    /// site root is opened.
    /// </summary>
    void Web_Click(object s, RoutedEventArgs e) { if (Workspace is not null && s is FrameworkElement element) Open(new Uri(FlickConstants.BaseUrl(Workspace.Tenant), element.Tag?.ToString() ?? "/").ToString()); }
    void Settings_Click(object s, RoutedEventArgs e) => new SettingsWindow { Owner = this }.ShowDialog();
    void About_Click(object s, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();
    /// <summary>
    /// The menu item stays disabled while the check runs and is re-enabled even if the check
    /// throws.
    /// </summary>
    async void CheckUpdates_Click(object s, RoutedEventArgs e) { if (s is not MenuItem item) return; item.IsEnabled = false; try { await DesktopUpdater.Shared.CheckAsync(true, this); } finally { item.IsEnabled = true; } }
    void Support_Click(object s, RoutedEventArgs e) => Open("https://help.example/help");
    /// <summary>
    /// The window is disabled while all engines stop, and the app shuts down only after they have
    /// stopped; on failure the window is usable again.
    /// </summary>
    async void Exit_Click(object s, RoutedEventArgs e)
    {
        IsEnabled = false;
        try { await App.TrayViewModel.StopAllAsync(); Application.Current.Shutdown(); }
        catch (Exception exception) { IsEnabled = true; MessageBox.Show(exception.Message, "Could not quit Flick", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    void Disconnect_Click(object s, RoutedEventArgs e) { if (Workspace is not null && MessageBox.Show($"Disconnect {Workspace.Name}? Local files are kept.", "Disconnect workspace", MessageBoxButton.YesNo) == MessageBoxResult.Yes) App.TrayViewModel.RemoveWorkspace(Workspace.Tenant); }
    /// <summary>
    /// Refresh runs at once so the button label and icon flip without waiting for the next tick.
    /// </summary>
    void Pause_Click(object s, RoutedEventArgs e) { if (Engine is not null) { Engine.Paused = !Engine.Paused; Refresh(); } }
    /// <summary>
    /// Builds a recovery menu each time it is clicked, and most actions target the engine that was
    /// selected when the menu opened.
    /// </summary>
    void Recovery_Click(object s, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        var engine = Engine;
        AddMenu(menu, "Reconnect sync connection", async () => { if (engine is not null) await engine.ReconnectAsync(); });
        AddMenu(menu, "Refresh all file metadata", async () => { if (engine is not null) await engine.RefreshAllMetadataAsync(); });
        AddMenu(menu, "Retry queued transfers", async () => { if (engine is not null) await engine.RetryAsync(); });
        AddMenu(menu, "Clear queue (keep local files)", async () => { if (Engine is not null && MessageBox.Show("Stop these transfers? Local files are kept. You can import them again later.", "Clear queue", MessageBoxButton.YesNo) == MessageBoxResult.Yes) await Engine.ClearQueueAsync(); });
        AddMenu(menu, "Clear stopped items…", ClearStoppedAsync);
        AddMenu(menu, "Open recovered files", () => { Recovered_Click(s, e); return Task.CompletedTask; });
        menu.PlacementTarget = RecoveryButton;
        menu.IsOpen = true;
    }
    /// <summary>
    /// Reports any failure from the clear in a message box; the Recovery menu path reports it
    /// through AddMenu instead.
    /// </summary>
    async void ClearStopped_Click(object s, RoutedEventArgs e)
    {
        try { await ClearStoppedAsync(); }
        catch (Exception ex) { MessageBox.Show(this, "Could not finish clearing stopped items. Local files are kept. " + ex.Message, "Flick"); }
    }
    /// <summary>
    /// The flag blocks a second run and disables the button; Refresh runs before the work starts so
    /// the button shows its busy text at once.
    /// </summary>
    async Task ClearStoppedAsync()
    {
        var engine = Engine;
        if (engine is null || Workspace is null || _clearingStopped) return;
        if (MessageBox.Show(this, $"Clear stopped entries for {Workspace.Name}? Files in Explorer, recovered copies and cloud files are kept. Stopped paths stay out of the upload queue.", "Clear stopped items", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _clearingStopped = true;
        Refresh();
        try
        {
            // Runs on a worker thread so the UI stays responsive while the engine clears its
            // entries.
            var cleared = await Task.Run(engine.ClearStoppedItemsAsync);
            MessageBox.Show(this, $"Cleared {cleared:N0} stopped entries. Your local files and recovered copies are kept. Stopped uploads will stay stopped.", "Flick");
        }
        finally
        {
            // Dropping the cached rows forces the list to rebuild without the cleared entries,
            // whether the clear succeeded or threw.
            _clearingStopped = false; _rowsState = null; Refresh();
        }
    }
    /// <summary>
    /// Builds a per-row menu from the row's allowed actions. The button's Tag is bound to the row,
    /// and the engine and tenant are captured when the menu opens.
    /// </summary>
    void TransferMenu_Click(object s, RoutedEventArgs e)
    {
        if (s is not Button { Tag: TransferRow row } || Engine is null) return;
        var engine = Engine; var tenant = Workspace!.Tenant;
        var menu = new ContextMenu();
        var actions = row.Actions;
        if (actions.ShowInExplorer)
            AddMenu(menu, "Show in Explorer", () =>
            {
                // Pending rows use their queued path; history rows look up the item's current path
                // in a fresh snapshot by ItemId, so a moved item is still found.
                var currentPath = row.Pending
                    ? row.Path
                    : engine.Snapshot.Items.FirstOrDefault(i => i.Id == row.ItemId)?.RelativePath;
                // These exceptions reach AddMenu's handler and are shown to the user as messages.
                if (string.IsNullOrEmpty(currentPath))
                    throw new IOException("This file is no longer in the workspace.");
                var local = WorkspaceState.WithinRoot(engine.RootPath, currentPath);
                if (!File.Exists(local) && !Directory.Exists(local))
                    throw new IOException("The file is no longer at this location.");
                Reveal(local);
                return Task.CompletedTask;
            });
        if (actions.ViewOnFlick)
            AddMenu(menu, "View on Flick", () =>
            {
                var item = engine.Snapshot.Items.FirstOrDefault(i => i.Id == row.ItemId)
                    ?? throw new IOException("This file is no longer in the workspace.");
                // Group and item Ids are escaped before they are placed into the URL path.
                Open(new Uri(FlickConstants.BaseUrl(tenant), "/groups/" + Uri.EscapeDataString(item.GroupId) + "/files/" + Uri.EscapeDataString(item.Id)).ToString());
                return Task.CompletedTask;
            });
        if (row.Pending)
        {
            AddMenu(menu, "Stop uploading this file", () => engine.StopTransfersAsync(row.Path));
            // A file at the workspace root has no folder part, so only the single-file stop is
            // offered for it.
            var folder = Path.GetDirectoryName(row.Path);
            if (!string.IsNullOrEmpty(folder))
                AddMenu(menu, "Stop uploading this folder", async () =>
                {
                    if (MessageBox.Show("Stop uploads in " + folder + "? Local files are kept. Import the folder again to resume them.", "Stop folder uploads", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        await engine.StopTransfersAsync(folder, true);
                });
        }
        if (actions.Retry)
            AddMenu(menu, "Retry", () => engine.RetryAsync(row.Id));
        if (actions.SaveCopy)
            AddMenu(menu, "Save local edit as a copy", () => engine.SaveCopyAsync(row.Id));
        if (actions.CopyError)
            AddMenu(menu, "Copy error details", () =>
            {
                Clipboard.SetText($"{row.Name}\n{row.Status}\n{row.Detail}");
                return Task.CompletedTask;
            });
        // No menu is opened when the row allows no actions.
        if (menu.Items.Count == 0) return;
        menu.PlacementTarget = s as Button;
        menu.IsOpen = true;
    }
    /// <summary>
    /// Wraps an async action in a menu item whose click handler catches any exception and shows its
    /// message, so a failed action never escapes an async void handler.
    /// </summary>
    static void AddMenu(ContextMenu menu, string text, Func<Task> action)
    {
        var item = new MenuItem { Header = text };
        item.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Flick"); }
        };
        menu.Items.Add(item);
    }
    /// <summary>
    /// The folder is created before opening so the shell always has a folder to open.
    /// </summary>
    void Recovered_Click(object s, RoutedEventArgs e) { var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flick", "Recovered", Workspace?.Tenant ?? ""); Directory.CreateDirectory(folder); Open(folder); }
    void Upload_Click(object s, RoutedEventArgs e) { if (Engine is not null && Workspace is not null) new UploadWindow(Workspace, Engine) { Owner = this }.ShowDialog(); }
    /// <summary>
    /// Only file drops are handled; other dragged data is ignored.
    /// </summary>
    void Files_Drop(object s, DragEventArgs e) { if (Engine is not null && Workspace is not null && e.Data.GetData(DataFormats.FileDrop) is string[] paths) new UploadWindow(Workspace, Engine, paths) { Owner = this }.ShowDialog(); }
    /// <summary>
    /// Opens Explorer with the given file or folder selected; the path is quoted so spaces survive.
    /// </summary>
    public static void Reveal(string path) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    /// <summary>
    /// Shell execution is required so folders and web addresses open in their default handlers.
    /// </summary>
    public static void Open(string target) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
}
