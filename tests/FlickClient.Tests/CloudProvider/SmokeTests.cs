namespace FlickClient.Tests.CloudProvider;

public class SmokeTests
{
    [Fact]
    public async Task CloudFileBecomesAPlaceholderAndOpens()
    {
        await using var w = await SyncedWorkspace.StartAsync("Media");
        var other = await w.OtherDeviceAsync();
        var media = await w.GroupIdAsync("Media");
        await Service.UploaderTests.UploadAsync(other, Service.UploaderTests.Write("a.txt", "hello"u8.ToArray()), media);
        await w.Engine.RefreshAllMetadataAsync();
        await SyncedWorkspace.WaitUntil(() => File.Exists(w.Full("Media", "a.txt")));
        Assert.True(FlickClient.CloudProvider.LocalFiles.OnlineOnly(w.Full("Media", "a.txt")));
        Assert.Equal(0, SyncedWorkspace.Open(w.Full("Media", "a.txt")).Value);
        Assert.Equal("hello", File.ReadAllText(w.Full("Media", "a.txt")));
    }
}
