/*
 * Credentials kept per workspace: saved, listed, loaded and deleted, and a damaged file read as no
 * credentials.
 */
using FlickClient.Core.Auth;

namespace FlickClient.Tests.Core;

/// <summary>
/// Each test takes fresh tenants from TestHome.NewTenant, so saved files do not meet across tests.
/// </summary>
public class CredentialStoreTests
{
    private static readonly CredentialStore.StoredCredentials Sample =
        new("token", "refresh", new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc), "u1", "ann@example.com", "Ann");

    [Fact]
    public void KeepsEachWorkspaceApart()
    {
        var store = new CredentialStore();
        string first = TestHome.NewTenant(), second = TestHome.NewTenant();
        store.Save(Sample, first);
        // The copy differs only in Token, so each Load shows which tenant's file it read.
        store.Save(Sample with { Token = "other" }, second);

        Assert.Equal(Sample, store.Load(first));
        Assert.Equal("other", store.Load(second)!.Token);
        Assert.Contains(first, store.ListTenants());

        store.Delete(first);
        Assert.Null(store.Load(first));
        Assert.DoesNotContain(first, store.ListTenants());
        Assert.NotNull(store.Load(second));
    }

    [Fact]
    public void DamagedFileReadsAsNoCredentialsButIsStillListed()
    {
        var store = new CredentialStore();
        var tenant = TestHome.NewTenant();
        store.Save(Sample, tenant);
        // The credentials sit in roaming application data, in Flick\credentials, as the tenant's
        // name with .cred.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Flick", "credentials", tenant + ".cred");
        var bytes = File.ReadAllBytes(path);
        // Flipping the lowest bit of the last byte damages the file. Load then returns null while
        // ListTenants still lists the tenant.
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);

        Assert.Null(store.Load(tenant));
        Assert.Contains(tenant, store.ListTenants());
    }
}
