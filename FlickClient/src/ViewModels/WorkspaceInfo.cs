/*
 * One connected workspace as the views show it: its names, sync status, storage figures and the
 * sign-in and service clients that belong to it. Every change is announced, together with the
 * storage text and percentage that derive from the byte counts.
 */
using System.ComponentModel;
using FlickClient.Core.Api;
using FlickClient.Core.Auth;

namespace FlickClient.ViewModels;

public sealed class WorkspaceInfo : INotifyPropertyChanged
{
    string _tenant = "", _name = "", _email = "", _status = "Connecting";
    string? _logoUrl;
    long _used, _quota;
    bool _expanded;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Tenant { get => _tenant; set => Set(ref _tenant, value, nameof(Tenant)); }
    public string Name { get => _name; set => Set(ref _name, value, nameof(Name)); }
    public string Email { get => _email; set => Set(ref _email, value, nameof(Email)); }
    /// <summary>Shown until the workspace's engine reports its own status.</summary>
    public string Status { get => _status; set => Set(ref _status, value, nameof(Status)); }
    public string? LogoUrl { get => _logoUrl; set => Set(ref _logoUrl, value, nameof(LogoUrl)); }
    public long StorageUsedBytes { get => _used; set => Set(ref _used, value, nameof(StorageUsedBytes), nameof(StorageText), nameof(StoragePercent)); }
    public long StorageQuotaBytes { get => _quota; set => Set(ref _quota, value, nameof(StorageQuotaBytes), nameof(StorageText), nameof(StoragePercent)); }
    /// <summary>Whether the tray panel shows this workspace's activity.</summary>
    public bool IsExpanded { get => _expanded; set => Set(ref _expanded, value, nameof(IsExpanded)); }
    public AuthManager? AuthManager { get; init; }
    public FlickApiClient ApiClient { get; init; } = null!;

    /// <summary>For example "8 GB of 1 TB used", or "8 GB used" when the plan has no quota.</summary>
    public string StorageText => StorageQuotaBytes > 0 ? $"{Bytes(StorageUsedBytes)} of {Bytes(StorageQuotaBytes)} used" : $"{Bytes(StorageUsedBytes)} used";
    public double StoragePercent => StorageQuotaBytes > 0 ? 100.0 * StorageUsedBytes / StorageQuotaBytes : 0;

    /// <summary>
    /// Binary units with at most one decimal: 512 gives "512 B", 1536 gives "1.5 KB" and
    /// 8,589,934,592 gives "8 GB".
    /// </summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double size = bytes;
        var unit = 0;
        while (Math.Abs(size) >= 1024 && unit < units.Length - 1) { size /= 1024; unit++; }
        return $"{size:0.#} {units[unit]}";
    }

    void Set<T>(ref T field, T value, params string[] names)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
