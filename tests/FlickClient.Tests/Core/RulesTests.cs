/*
 * The small rules behind the dashboard and the upload queue: activity pages, share requests, the
 * workspace status line, workspace names, retry decisions and the actions a transfer row offers.
 */
using System.Net;
using FlickClient.Core.Api;
using FlickClient.Core.Auth;
using FlickClient.Core.Config;
using FlickClient.Core.Sync;

namespace FlickClient.Tests.Core;

public class RulesTests
{
    /// <summary>
    /// 45 items with page 9 requested give index 2 of 3 pages showing 41 to 45, so pages hold 20
    /// items and the index is clamped. A request of -1 clamps to the first page (1 to 20). An empty
    /// list still has one page, with First and Last at 0.
    /// </summary>
    [Theory]
    [InlineData(45, 9, 2, 3, 41, 45)]
    [InlineData(45, -1, 0, 3, 1, 20)]
    [InlineData(0, 0, 0, 1, 0, 0)]
    public void ActivityPageClampsTheRequestedPage(int count, int requested, int index, int pages, int first, int last)
    {
        var page = ActivityPage<int>.From(Enumerable.Range(1, count).ToArray(), requested);
        Assert.Equal((index, pages, count, first, last), (page.Index, page.Pages, page.Total, page.First, page.Last));
        // Items are the run from First to Last, and none for an empty list.
        Assert.Equal(Enumerable.Range(first, count == 0 ? 0 : last - first + 1), page.Items);
    }

    /// <summary>
    /// Items are placed under G; an empty id marks the item the "not synced" case uses.
    /// </summary>
    private static TrackedItem Item(string id, string name, bool folder = false, string group = "g") =>
        new() { Id = id, IsFolder = folder, GroupId = group, RelativePath = Path.Combine("G", name) };

    [Fact]
    public void ShareRequestNamesTheSelectionOnce()
    {
        // f1 appears twice but counts once: the title names the first item plus "1 more", and
        // items keep first-seen order with their file or folder kind.
        var request = DesktopShareRequest.For([Item("f1", "a.txt"), Item("d1", "Photos", folder: true), Item("f1", "a.txt")]);
        Assert.Equal("a.txt and 1 more", request.Title);
        Assert.Equal([new DesktopShareItem("f1", "file"), new DesktopShareItem("d1", "folder")], request.Items);
        // A 250-character name is cut so that the title is 200 characters long.
        Assert.Equal(200, DesktopShareRequest.For([Item("f1", new string('n', 250))]).Title.Length);
    }

    [Theory]
    [InlineData("none")]
    [InlineData("51 entries")]
    [InlineData("two groups")]
    [InlineData("not synced")]
    public void ShareRequestRefusesOtherSelections(string selection)
    {
        List<TrackedItem> items = selection switch
        {
            "none" => [],
            // Counted before duplicates are dropped: 51 entries, 40 of them distinct.
            "51 entries" => [.. Enumerable.Range(0, 51).Select(i => Item("f" + i % 40, "a.txt"))],
            "two groups" => [Item("f1", "a.txt"), Item("f2", "b.txt", group: "h")],
            _ => [Item("f1", "a.txt"), Item("", "new.txt")],
        };
        // Every selection above must throw IOException: an empty one, 51 entries, two groups, or
        // an item with an empty id.
        Assert.Throws<IOException>(() => DesktopShareRequest.For(items));
    }

    /// <summary>
    /// Paused wins over an error, Sign-in needed wins over an error, and an error turns Up to date
    /// into a problem. The status match is case-sensitive, so lower-case "up to date" falls through
    /// to the syncing text.
    /// </summary>
    [Theory]
    [InlineData("Up to date", false, false, null, WorkspaceSyncState.Current, "All files are up-to-date.")]
    [InlineData("Up to date", true, false, "x", WorkspaceSyncState.Paused, "File syncing is paused.")]
    [InlineData("Sign-in needed", false, false, "x", WorkspaceSyncState.Problem, "Sign in to sync your files.")]
    [InlineData("Offline", false, false, null, WorkspaceSyncState.Problem, "Offline. Files will sync when reconnected.")]
    [InlineData("Up to date", false, false, "boom", WorkspaceSyncState.Problem, "Files need attention.")]
    [InlineData("Conflict", false, false, null, WorkspaceSyncState.Problem, "Files need attention.")]
    [InlineData("Connecting", false, false, null, WorkspaceSyncState.Syncing, "Connecting to your workspace…")]
    [InlineData("Up to date", false, true, null, WorkspaceSyncState.Syncing, "Files are currently syncing.")]
    [InlineData("up to date", false, false, null, WorkspaceSyncState.Syncing, "Files are currently syncing.")]
    public void StatusLineFollowsTheFirstMatchingRule(string status, bool paused, bool transferring, string? error, WorkspaceSyncState state, string text) =>
        Assert.Equal(new WorkspaceSyncStatus(state, text), WorkspaceSyncStatus.Describe(status, paused, transferring, error));

    /// <summary>
    /// Names are trimmed and lower-cased. Of the two all-a names, the longer one, one character
    /// more, is refused. A leading or trailing hyphen, an underscore and an empty name are refused
    /// too.
    /// </summary>
    [Theory]
    [InlineData(" Studio ", "studio")]
    [InlineData("my-team", "my-team")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", null)]
    [InlineData("-team", null)]
    [InlineData("team-", null)]
    [InlineData("my_team", null)]
    [InlineData("", null)]
    public void WorkspaceNamesAreNormalisedOrRefused(string input, string? expected)
    {
        if (expected is null) Assert.Throws<ArgumentException>(() => FlickConstants.ValidateTenant(input));
        else Assert.Equal(expected, FlickConstants.ValidateTenant(input));
    }

    /// <summary>
    /// Network errors, timeouts, 503 and 429 are transient. A 401 and missing credentials need
    /// sign-in. 403, 409 and the changed-file IOException are neither.
    /// </summary>
    public static TheoryData<Exception, bool, bool> Failures => new()
    {
        { new HttpRequestException("No route to host."), true, false },
        { new HttpRequestException("Forbidden", null, HttpStatusCode.Forbidden), false, false },
        { new TaskCanceledException("Timed out."), true, false },
        { new FlickApiException(HttpStatusCode.ServiceUnavailable, "Busy."), true, false },
        { new FlickApiException(HttpStatusCode.TooManyRequests, "Slow down."), true, false },
        { new FlickApiException(HttpStatusCode.Conflict, "Stale."), false, false },
        { new FlickApiException(HttpStatusCode.Unauthorized, "Expired."), false, true },
        { new UnauthorizedException("No credentials stored"), false, true },
        { new IOException("This file changed after it was queued."), false, false },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void RetryPolicySortsFailures(Exception failure, bool transient, bool signIn) =>
        Assert.Equal((transient, signIn), (UploadRetryPolicy.IsTransient(failure), UploadRetryPolicy.NeedsSignIn(failure)));

    /// <summary>
    /// No attempts means no wait. One attempt waits 15 seconds and each further one doubles it, so
    /// 3 gives 60. Large counts are capped at 900 seconds.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 15)]
    [InlineData(3, 60)]
    [InlineData(40, 900)]
    public void RetryDelayDoublesUpToFifteenMinutes(int attempts, int seconds) =>
        Assert.Equal(TimeSpan.FromSeconds(seconds), UploadRetryPolicy.Delay(attempts));

    /// <summary>
    /// Containment ignores case and needs a separator after the folder, so G/AB is not within G/A,
    /// and a folder is not within itself.
    /// </summary>
    [Theory]
    [InlineData("G/A/b.txt", "G/A", true)]
    [InlineData("g/a/sub/b.txt", "G/A", true)]
    [InlineData("G/AB/b.txt", "G/A", false)]
    [InlineData("G/A", "G/A", false)]
    public void IsWithinMeansBelowTheFolder(string path, string folder, bool within) =>
        Assert.Equal(within, UploadRetryPolicy.IsWithin(path.Replace('/', Path.DirectorySeparatorChar), folder.Replace('/', Path.DirectorySeparatorChar)));

    [Theory]
    // status, pending, item id, error: Explorer, Flick, retry, save copy, copy error
    [InlineData("Queued", true, false, false, true, false, false, false, false)]
    [InlineData("Failed", true, false, true, true, false, true, false, true)]
    [InlineData("Conflict", true, false, true, true, false, false, true, true)]
    [InlineData("Completed", false, true, false, true, true, false, false, false)]
    [InlineData("Needs attention", false, false, true, false, false, false, false, true)]
    [InlineData("Completed", false, false, false, false, false, false, false, false)]
    public void TransferRowsOfferTheActionsThatApply(string status, bool pending, bool hasItemId, bool hasError,
        bool explorer, bool flick, bool retry, bool saveCopy, bool copyError)
    {
        // Explorer is offered when pending or when an item id is present, and Flick only with an
        // item id. Failed offers retry, Conflict offers save copy, and copy error follows
        // hasError.
        var actions = TransferActions.For(status, pending, hasItemId, hasError);
        Assert.Equal(new TransferActions(explorer, flick, retry, saveCopy, copyError), actions);
        // HasActions is true when any action is offered; a Completed row with no item id offers
        // none.
        Assert.Equal(explorer || flick || retry || saveCopy || copyError, actions.HasActions);
    }
}
