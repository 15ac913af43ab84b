/*
 * The stand-in for the Flick service's store: one workspace, its one user and groups, folders,
 * files with their content versions and bytes, the change log that sync cursors point into,
 * sign-in codes, rotating tokens, upload tickets with their parts, leases and shares, all in
 * memory. Every method runs under Locked; a refused call throws Fail with its status.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FlickClient.Core.Api.Models;
using FlickClient.Core.Sync;

namespace FlickServer;

public sealed class Workspace
{
    private const int PageSize = 1000;
    private const long Quota = 1L << 40;
    private readonly object _gate = new();
    private readonly string _name;
    private readonly string _companyId = Id();
    private readonly TimeSpan _tokenLifetime;
    private readonly DesktopUser _user;
    private readonly List<Group> _groups;
    private readonly Dictionary<string, Folder> _folders = [];
    private readonly Dictionary<string, FlickFile> _files = [];
    private readonly Dictionary<string, object> _trash = [];
    /// <summary>Stored objects by key: each file version under "files/{id}/v{n}", uploads under "uploads/{ticket}".</summary>
    private readonly Dictionary<string, byte[]> _blobs = [];
    private readonly List<ChangeLogEntry> _log = [];
    /// <summary>Cursors are "{epoch}:{position}", so one from another run of the stand-in is unknown.</summary>
    private readonly string _epoch = Id()[..8];
    /// <summary>"{kind}:{clientRequestId}" to the id of what that request made.</summary>
    private readonly Dictionary<string, string> _requests = [];
    private readonly Dictionary<string, string> _codes = [];
    private readonly Dictionary<string, DateTime> _tokens = [];
    private readonly Dictionary<string, bool> _refreshTokens = [];
    private readonly Dictionary<string, Ticket> _tickets = [];
    private readonly HashSet<string> _leases = [];
    private readonly Dictionary<string, DesktopShareRequest> _shares = [];
    private DateTime _clock;

    public Workspace(string name, List<string> groups, TimeSpan tokenLifetime)
    {
        _name = name;
        _tokenLifetime = tokenLifetime;
        _user = new DesktopUser(Id(), $"member@{name}.example", "Flick Member");
        _groups = groups.Select(g => new Group(Id(), g, StorageQuotaBytes: Quota,
            OwnerId: _user.Id, OwnerEmail: _user.Email, OwnerName: _user.Name)).ToList();
    }

    /// <summary>An upload in progress: a new file (New set) or a replacement of FileId's content.</summary>
    public sealed record Ticket(string Id, string FileId, int Version, long Size, string Mime, string? UploadId, FlickFile? New)
    {
        public bool Done { get; set; }
        public string Key => $"uploads/{Id}";
    }

    public T Locked<T>(Func<T> work) { lock (_gate) return work(); }
    public void Locked(Action work) { lock (_gate) work(); }

    // Sign-in and tokens

    public string Login(string? challenge, string? state)
    {
        if (string.IsNullOrEmpty(challenge) || string.IsNullOrEmpty(state)) throw new Fail(400, "code_challenge and state are required.");
        var code = Random();
        _codes[code] = challenge;
        return $"flickclient://auth/callback?code={code}&state={Uri.EscapeDataString(state)}&tenant={_name}";
    }

    public DesktopTokenResponse Exchange(ExchangeRequest body)
    {
        if (body.Action != "exchange" || body.Code is null || !_codes.Remove(body.Code, out var challenge)
            || Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(body.Verifier ?? ""))).TrimEnd('=').Replace('+', '-').Replace('/', '_') != challenge)
            throw new Fail(400, "The sign-in code is unknown, used or does not match.");
        var pair = Issue();
        return new(pair.Token, pair.RefreshToken, pair.ExpiresAt, _user);
    }

    public RefreshTokenResponse Refresh(string? refreshToken)
    {
        if (refreshToken is null || !_refreshTokens.GetValueOrDefault(refreshToken))
            throw new Fail(401, "The refresh token is unknown or was already used.");
        _refreshTokens[refreshToken] = false;
        return Issue();
    }

    public void CheckToken(string header)
    {
        if (!header.StartsWith("Bearer ") || !_tokens.TryGetValue(header[7..], out var expires) || expires <= DateTime.UtcNow)
            throw new Fail(401, "Sign in again.");
    }

    /// <summary>Every device is signed out: no access or refresh token works any more.</summary>
    public object SignOutEverywhere()
    {
        _tokens.Clear();
        _refreshTokens.Clear();
        return new { };
    }

    private RefreshTokenResponse Issue()
    {
        var (token, refresh, expires) = (Random(), Random(), DateTime.UtcNow + _tokenLifetime);
        _tokens[token] = expires;
        _refreshTokens[refresh] = true;
        return new(token, refresh, expires.ToString("o"));
    }

    // Workspace and sync

    public Company Company() => new(_companyId, _name, _name, Role: "member",
        StorageUsedBytes: _files.Values.Sum(f => f.SizeBytes), StorageQuotaBytes: Quota);

    public List<Group> Groups() => _groups.Select(g => g with
    {
        StorageUsedBytes = _files.Values.Where(f => f.GroupId == g.Id).Sum(f => f.SizeBytes),
    }).ToList();

    /// <summary>The user leaves the group: it is no longer listed, and calls naming it are refused.</summary>
    public object Leave(string groupId)
    {
        _groups.Remove(Group(groupId));
        return new { };
    }

    public DeltaSyncResponse Sync(string? groupId, string? cursor)
    {
        if (groupId is not null) Group(groupId);
        if (cursor is null)
        {
            if (groupId is null) throw new Fail(400, "groupId or cursor is required.");
            return new([], $"{_epoch}:{_log.Count}", false, new(
                _files.Values.Where(f => f.GroupId == groupId).ToDictionary(f => f.Id),
                _folders.Values.Where(f => f.GroupId == groupId).ToDictionary(f => f.Id)), Groups());
        }
        var parts = cursor.Split(':');
        if (parts.Length != 2 || parts[0] != _epoch || !int.TryParse(parts[1], out var next) || next < 0 || next > _log.Count)
            throw new Fail(410, "The sync cursor is unknown. List in full.");
        var changes = new List<ChangeLogEntry>();
        for (; next < _log.Count && changes.Count < PageSize; next++)
            if (groupId is null || _log[next].GroupId == groupId) changes.Add(_log[next]);
        var ids = changes.Select(c => c.ItemId).ToHashSet();
        return new(changes, $"{_epoch}:{next}", next < _log.Count, new(
            _files.Values.Where(f => ids.Contains(f.Id)).ToDictionary(f => f.Id),
            _folders.Values.Where(f => ids.Contains(f.Id)).ToDictionary(f => f.Id)), Groups());
    }

    private void Log(string action, string type, string id, string groupId, ChangeMetadata metadata) =>
        _log.Add(new((_log.Count + 1).ToString(), type, id, action, groupId, metadata, Now()));

    // Folders and files

    public Folder CreateFolder(NewFolder body)
    {
        if (_requests.TryGetValue("folder:" + body.ClientRequestId, out var made)) return Folder(made);
        Group(body.GroupId);
        Parent(body.GroupId, body.ParentId);
        if (string.IsNullOrWhiteSpace(body.Name)) throw new Fail(400, "A folder needs a name.");
        var now = Now();
        var folder = new Folder(Id(), body.Name, body.ParentId, body.GroupId, _user.Id, now, now);
        _folders[folder.Id] = folder;
        _requests["folder:" + body.ClientRequestId] = folder.Id;
        Log("create", "folder", folder.Id, folder.GroupId, new(Name: folder.Name, ParentId: folder.ParentId));
        return folder;
    }

    /// <summary>Renames ({name}) or moves ({parentId} for folders, {folderId} for files) when baseUpdatedAt is current.</summary>
    public object Patch(string id, JsonElement body, bool folder)
    {
        string? Text(string key) => body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var dir = folder ? Folder(id) : null;
        var file = folder ? null : File(id);
        var (name, parent, groupId, updatedAt) = dir is not null
            ? (dir.Name, dir.ParentId, dir.GroupId, dir.UpdatedAt)
            : (file!.OriginalName, file.FolderId, file.GroupId, file.UpdatedAt);
        if (Text("baseUpdatedAt") != updatedAt) throw Stale();
        var type = folder ? "folder" : "file";
        var (newName, parentKey) = (Text("name"), folder ? "parentId" : "folderId");
        if (newName is not null && newName != name)
        {
            if (string.IsNullOrWhiteSpace(newName)) throw new Fail(400, "A name cannot be empty.");
            Log("rename", type, id, groupId, new(OldName: name, NewName: newName));
            name = newName;
        }
        if (body.TryGetProperty(parentKey, out _) && Text(parentKey) is var newParent && newParent != parent)
        {
            Parent(groupId, newParent);
            for (var p = folder ? newParent : null; p is not null; p = _folders[p].ParentId)
                if (p == id) throw new Fail(400, "A folder cannot move into itself.");
            Log("move", type, id, groupId, new(FromParentId: parent, ToParentId: newParent));
            parent = newParent;
        }
        if (name == (folder ? dir!.Name : file!.OriginalName) && parent == (folder ? dir!.ParentId : file!.FolderId)) return (object?)dir ?? file!;
        return folder
            ? _folders[id] = dir! with { Name = name, ParentId = parent, UpdatedAt = Now() }
            : _files[id] = file! with { OriginalName = name, FolderId = parent, UpdatedAt = Now() };
    }

    /// <summary>Moves an item to the trash; a folder takes everything under it along.</summary>
    public object Delete(string id, string? baseUpdatedAt, int? baseVersion, bool folder)
    {
        if (folder)
        {
            var dir = Folder(id);
            if (baseUpdatedAt != dir.UpdatedAt) throw Stale();
            TrashFolder(dir);
        }
        else
        {
            var file = File(id);
            if (baseUpdatedAt != file.UpdatedAt || (baseVersion is not null && baseVersion != file.ContentVersion)) throw Stale();
            TrashFile(file);
        }
        return new { };
    }

    private void TrashFolder(Folder dir)
    {
        _trash[dir.Id] = dir;
        _folders.Remove(dir.Id);
        Log("delete", "folder", dir.Id, dir.GroupId, new(Name: dir.Name, ParentId: dir.ParentId));
        foreach (var file in _files.Values.Where(f => f.FolderId == dir.Id).ToList()) TrashFile(file);
        foreach (var child in _folders.Values.Where(f => f.ParentId == dir.Id).ToList()) TrashFolder(child);
    }

    private void TrashFile(FlickFile file)
    {
        _trash[file.Id] = file;
        _files.Remove(file.Id);
        Log("delete", "file", file.Id, file.GroupId, new(OriginalName: file.OriginalName, FolderId: file.FolderId));
    }

    public FlickFile File(string id) => _files.GetValueOrDefault(id) ?? throw new Fail(404, "File not found.");

    public string Key(FlickFile file) => $"files/{file.Id}/v{file.ContentVersion}";

    public IResult Thumbnail(string id)
    {
        var file = File(id);
        if (!file.MimeType.StartsWith("image/")) throw new Fail(404, "This file has no thumbnail.");
        return Results.Bytes(_blobs[Key(file)], file.MimeType);
    }

    public IResult Cover(string id)
    {
        Folder(id);
        var png = _files.Values.Where(f => f.FolderId == id && f.MimeType == "image/png").MaxBy(f => f.CreatedAt, StringComparer.Ordinal)
            ?? throw new Fail(404, "This folder has no cover.");
        return Results.Bytes(_blobs[Key(png)], "image/png");
    }

    public DesktopShareResponse Share(DesktopShareRequest body, string origin)
    {
        if (body.Items is not { Count: > 0 }) throw new Fail(400, "Nothing to share.");
        foreach (var item in body.Items)
            if (item.Type == "folder" ? !_folders.ContainsKey(item.Id) : !_files.ContainsKey(item.Id))
                throw new Fail(404, $"{body.Title} is no longer on Flick.");
        var id = Id();
        _shares[id] = body;
        return new(id, $"{origin}/s/{id}");
    }

    // Uploads

    public object StartUpload(NewUpload body, bool multipart, string origin)
    {
        if (_requests.TryGetValue("upload:" + body.ClientRequestId, out var made) && _tickets.TryGetValue(made, out var known))
            return Answer(known, origin);
        Group(body.GroupId);
        Parent(body.GroupId, body.FolderId);
        var id = Id();
        var file = new FlickFile(id, body.FileName, body.MimeType, body.SizeBytes, Kind(body.MimeType), "READY",
            FolderId: body.FolderId, GroupId: body.GroupId, UploadedById: _user.Id);
        var ticket = _tickets[id] = new Ticket(id, id, 1, body.SizeBytes, body.MimeType, multipart ? Id() : null, file);
        _requests["upload:" + body.ClientRequestId] = id;
        return Answer(ticket, origin);
    }

    public object StartReplace(string fileId, ContentUploadRequest body, string origin)
    {
        if (_requests.TryGetValue("replace:" + body.ClientRequestId, out var made) && _tickets.TryGetValue(made, out var known))
            return Answer(known, origin);
        var file = File(fileId);
        if (body.BaseVersion != file.ContentVersion) throw Stale();
        var id = Id();
        var ticket = _tickets[id] = new Ticket(id, fileId, file.ContentVersion + 1, body.SizeBytes, body.MimeType ?? file.MimeType, body.Multipart ? Id() : null, null);
        _requests["replace:" + body.ClientRequestId] = id;
        return Answer(ticket, origin);
    }

    private static Dictionary<string, object> Answer(Ticket ticket, string origin)
    {
        var answer = new Dictionary<string, object> { [ticket.New is null ? "ticketId" : "fileId"] = ticket.Id };
        if (ticket.Done) answer["completed"] = true;
        else if (ticket.UploadId is null) answer["uploadUrl"] = $"{origin}/storage/{ticket.Key}";
        else
        {
            answer["uploadId"] = ticket.UploadId;
            if (ticket.New is not null) answer["s3Key"] = ticket.Key;
        }
        return answer;
    }

    /// <summary>A new file's upload by its file id, checked against the multipart ids when given.</summary>
    public Ticket Upload(string fileId, string? uploadId = null, string? s3Key = null) =>
        _tickets.TryGetValue(fileId ?? "", out var ticket) && ticket.New is not null
        && (uploadId is null || (ticket.UploadId == uploadId && ticket.Key == s3Key))
            ? ticket : throw new Fail(404, "Upload not found.");

    /// <summary>A content replacement of fileId by its ticket id.</summary>
    public Ticket Replacement(string? ticketId, string fileId) =>
        _tickets.TryGetValue(ticketId ?? "", out var ticket) && ticket.New is null && ticket.FileId == fileId
            ? ticket : throw new Fail(404, "Upload not found.");

    public object PartUrl(Ticket ticket, int number, string origin) =>
        ticket.UploadId is not null && number is >= 1 and <= 10000
            ? new { url = $"{origin}/storage/{ticket.Key}.{number}" }
            : throw new Fail(400, "Not a multipart upload, or a bad part number.");

    /// <summary>Checks the stored bytes against the declared size (and each part against its ETag), then stores the new version.</summary>
    public object Complete(Ticket ticket, List<PartEtag>? parts, long? sizeBytes)
    {
        if (ticket.Done) return new { };
        byte[] data;
        if (ticket.UploadId is null) data = _blobs.GetValueOrDefault(ticket.Key) ?? throw new Fail(400, "Nothing was uploaded.");
        else
        {
            var stored = (parts ?? []).OrderBy(p => p.PartNumber).Select(p =>
                _blobs.TryGetValue($"{ticket.Key}.{p.PartNumber}", out var bytes) && Etag(bytes) == p.Etag
                    ? bytes : throw new Fail(400, $"Part {p.PartNumber} does not match what was stored.")).ToList();
            data = new byte[stored.Sum(b => (long)b.Length)];
            var at = 0;
            foreach (var bytes in stored) { bytes.CopyTo(data, at); at += bytes.Length; }
        }
        if (data.Length != ticket.Size || (sizeBytes is not null && sizeBytes != ticket.Size))
            throw new Fail(400, "The uploaded size does not match.");
        var now = Now();
        FlickFile file;
        if (ticket.New is not null)
        {
            Parent(ticket.New.GroupId, ticket.New.FolderId);
            file = ticket.New with { CreatedAt = now, UpdatedAt = now };
            Log("create", "file", file.Id, file.GroupId, new(OriginalName: file.OriginalName, FolderId: file.FolderId, MimeType: file.MimeType, SizeBytes: file.SizeBytes.ToString()));
        }
        else
        {
            var current = File(ticket.FileId);
            if (current.ContentVersion != ticket.Version - 1) throw Stale();
            file = current with { ContentVersion = ticket.Version, SizeBytes = ticket.Size, MimeType = ticket.Mime, UpdatedAt = now };
            Log("update", "file", file.Id, file.GroupId, new(MimeType: file.MimeType, SizeBytes: file.SizeBytes.ToString()));
        }
        _files[file.Id] = file;
        _blobs[Key(file)] = data;
        Drop(ticket);
        ticket.Done = true;
        return new { };
    }

    public object Abort(Ticket ticket)
    {
        _tickets.Remove(ticket.Id);
        Drop(ticket);
        return new { };
    }

    private void Drop(Ticket ticket)
    {
        foreach (var key in _blobs.Keys.Where(k => k.StartsWith(ticket.Key)).ToList()) _blobs.Remove(key);
    }

    public object Lease(LeaseRequest body)
    {
        switch (body.Action)
        {
            case "start":
                Group(body.GroupId);
                Parent(body.GroupId!, body.FolderId);
                if (!_requests.TryGetValue("lease:" + body.ClientRequestId, out var leaseId))
                    _leases.Add(_requests["lease:" + body.ClientRequestId] = leaseId = Id());
                return new { leaseId };
            case "renew" or "release":
                if (!(body.Action == "renew" ? _leases.Contains(body.LeaseId ?? "") : _leases.Remove(body.LeaseId ?? "")))
                    throw new Fail(404, "Lease not found.");
                return new { };
            case "file":
                if (!_tickets.TryGetValue(body.TicketId ?? body.FileId ?? "", out var ticket) || ticket.FileId != body.FileId)
                    throw new Fail(404, "Upload not found.");
                return new { };
            default:
                throw new Fail(400, "Unknown action.");
        }
    }

    // Storage links

    public string Store(string key, byte[] bytes)
    {
        _blobs[key] = bytes;
        return Etag(bytes);
    }

    public byte[] Blob(string key) => _blobs.GetValueOrDefault(key) ?? throw new Fail(404, "No such object.");

    // Helpers

    private Group Group(string? id) => _groups.FirstOrDefault(g => g.Id == id) ?? throw new Fail(404, "Group not found.");

    private Folder Folder(string id) => _folders.GetValueOrDefault(id) ?? throw new Fail(404, "Folder not found.");

    private void Parent(string groupId, string? parentId)
    {
        if (parentId is not null && Folder(parentId).GroupId != groupId) throw new Fail(400, "That folder is in another group.");
    }

    private static Fail Stale() => new(409, "This item changed on Flick since it was last read.");

    private static string Kind(string mime) => mime.Split('/')[0] is var kind && kind is "image" or "video" or "audio" ? kind : "document";

    private static string Etag(byte[] bytes) => $"\"{Convert.ToHexStringLower(MD5.HashData(bytes))}\"";

    private static string Id() => Guid.NewGuid().ToString("N");

    private static string Random() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>The time now, later than any earlier answer, so each change gets its own updatedAt.</summary>
    private string Now()
    {
        var now = DateTime.UtcNow;
        _clock = now > _clock ? now : _clock.AddTicks(1);
        return _clock.ToString("o");
    }
}
