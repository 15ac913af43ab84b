/*
 * Persists one credentials record per tenant as a file under the roaming application-data folder,
 * encrypted with DPAPI for the current Windows user. Save writes to a uniquely named temporary
 * file and then moves it over the target, so a reader never sees a half-written file. Load returns
 * null when the file is missing or cannot be decrypted or parsed. Tenant names are validated
 * before they become file names.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FlickClient.Core.Auth;

public class CredentialStore
{
    private static readonly string CredentialDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Flick", "credentials");

    public CredentialStore() => Directory.CreateDirectory(CredentialDir);

    public void Save(StoredCredentials credentials, string tenant)
    {
        var json = JsonSerializer.Serialize(credentials);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        var path = GetPath(tenant);
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temporary, encrypted);
        File.Move(temporary, path, overwrite: true);
    }

    public StoredCredentials? Load(string tenant)
    {
        var path = GetPath(tenant);
        if (!File.Exists(path)) return null;

        try
        {
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decrypted);
            return JsonSerializer.Deserialize<StoredCredentials>(json);
        }
        catch
        {
            // A file from another user account or a damaged file is treated the same as having no
            // credentials.
            return null;
        }
    }

    public void Delete(string tenant)
    {
        var path = GetPath(tenant);
        if (File.Exists(path)) File.Delete(path);
    }

    public List<string> ListTenants()
    {
        if (!Directory.Exists(CredentialDir)) return [];
        // Tenants are taken from the file names, so any tenant with a saved file is listed,
        // whether or not the file still decrypts.
        return Directory.GetFiles(CredentialDir, "*.cred")
            .Select(f => Path.GetFileNameWithoutExtension(f))
            .ToList();
    }

    private static string GetPath(string tenant) =>
        Path.Combine(CredentialDir, $"{Config.FlickConstants.ValidateTenant(tenant)}.cred");

    public record StoredCredentials(
        string Token,
        string RefreshToken,
        DateTime ExpiresAt,
        string UserId,
        string Email,
        string Name);
}
