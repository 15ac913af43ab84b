/*
 * The stand-in for the Flick service (shared/API.md): a minimal-API web app serving the calls the
 * desktop client makes, for one workspace, one user and the groups named at start, all kept in
 * memory by Workspace. Its /login page stands in for the browser sign-in and signs the user in at
 * once. Start arguments: --urls <address> --workspace <name> [--group <name>]... and optionally
 * --token-lifetime <seconds> (30 days when absent). Tests call FlickServerApp.Build in-process.
 * Two calls beyond API.md let a signed-in device end access as the service would: DELETE
 * /api/sessions signs every device out (each token is refused from then on), and DELETE
 * /api/groups/{id}/membership takes the user out of that group.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FlickClient.Core.Api.Models;
using FlickClient.Core.Sync;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace FlickServer;

public static class FlickServerApp
{
    public static async Task Main(string[] args)
    {
        var app = Build(args);
        await app.StartAsync();
        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        Console.WriteLine($"Flick service stand-in listening on {string.Join(", ", addresses)}");
        await app.WaitForShutdownAsync();
    }

    public static WebApplication Build(string[] args)
    {
        string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var groups = args.Select((a, i) => (a, i)).Where(p => p.a == "--group" && p.i + 1 < args.Length).Select(p => args[p.i + 1]).ToList();
        var ws = new Workspace(Arg("--workspace") ?? "studio", groups,
            TimeSpan.FromSeconds(double.Parse(Arg("--token-lifetime") ?? "2592000", System.Globalization.CultureInfo.InvariantCulture)));

        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            try
            {
                if (ctx.Request.Path.StartsWithSegments("/api") && !ctx.Request.Path.StartsWithSegments("/api/auth"))
                    ws.Locked(() => ws.CheckToken(ctx.Request.Headers.Authorization.ToString()));
                await next();
            }
            catch (Fail fail)
            {
                ctx.Response.StatusCode = fail.Status;
                await ctx.Response.WriteAsJsonAsync(new { error = fail.Message });
            }
        });
        app.UseRouting();

        string Origin(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
        IResult Json(Func<object> work) => Results.Json(ws.Locked(work));

        // Sign-in
        app.MapGet("/login", (string? code_challenge, string? state) => Results.Redirect(ws.Locked(() => ws.Login(code_challenge, state))));
        app.MapPost("/api/auth/desktop-code", (ExchangeRequest body) => Json(() => ws.Exchange(body)));
        app.MapPost("/api/auth/refresh-token", (RefreshRequest body) => Json(() => ws.Refresh(body.RefreshToken)));

        // Workspace and sync
        app.MapGet("/api/company", () => Json(ws.Company));
        app.MapGet("/api/groups", () => Json(ws.Groups));
        app.MapDelete("/api/groups/{id}/membership", (string id) => Json(() => ws.Leave(id)));
        app.MapDelete("/api/sessions", () => Json(ws.SignOutEverywhere));
        app.MapGet("/api/sync", (string? groupId, string? cursor) => Json(() => ws.Sync(groupId, cursor)));

        // Folders and files
        app.MapPost("/api/folders", (NewFolder body) => Json(() => ws.CreateFolder(body)));
        app.MapMethods("/api/folders/{id}", ["PATCH"], (string id, JsonElement body) => Json(() => ws.Patch(id, body, folder: true)));
        app.MapDelete("/api/folders/{id}", (string id, string? baseUpdatedAt) => Json(() => ws.Delete(id, baseUpdatedAt, null, folder: true)));
        app.MapGet("/api/files/{id}", (string id) => Json(() => ws.File(id)));
        app.MapMethods("/api/files/{id}", ["PATCH"], (string id, JsonElement body) => Json(() => ws.Patch(id, body, folder: false)));
        app.MapDelete("/api/files/{id}", (string id, string? baseUpdatedAt, int? baseVersion) => Json(() => ws.Delete(id, baseUpdatedAt, baseVersion, folder: false)));
        app.MapGet("/api/files/{id}/download-url", (string id, HttpContext ctx) => Json(() => new DownloadUrlResponse($"{Origin(ctx)}/storage/{ws.Key(ws.File(id))}")));
        app.MapGet("/api/files/{id}/thumbnail", (string id) => ws.Locked(() => ws.Thumbnail(id)));
        app.MapGet("/api/folders/{id}/cover", (string id) => ws.Locked(() => ws.Cover(id)));
        app.MapPost("/api/shares", (DesktopShareRequest body, HttpContext ctx) => Json(() => ws.Share(body, Origin(ctx))));

        // Uploads
        app.MapPost("/api/files/upload/presign", (NewUpload body, HttpContext ctx) => Json(() => ws.StartUpload(body, false, Origin(ctx))));
        app.MapPost("/api/files/upload/multipart/start", (NewUpload body, HttpContext ctx) => Json(() => ws.StartUpload(body, true, Origin(ctx))));
        app.MapPost("/api/files/upload/multipart/part-url", (PartRequest body, HttpContext ctx) => Json(() => ws.PartUrl(ws.Upload(body.FileId, body.UploadId, body.S3Key), body.PartNumber, Origin(ctx))));
        app.MapPost("/api/files/upload/multipart/complete", (CompleteRequest body) => Json(() => ws.Complete(ws.Upload(body.FileId, body.UploadId, body.S3Key), body.Parts, body.SizeBytes)));
        app.MapPost("/api/files/upload/complete", (FileRequest body) => Json(() => ws.Complete(ws.Upload(body.FileId), null, null)));
        app.MapPost("/api/files/upload/abort", (FileRequest body) => Json(() => ws.Abort(ws.Upload(body.FileId))));
        app.MapPost("/api/files/{id}/content-upload", (string id, ContentUploadRequest body, HttpContext ctx) => Json(() => body.Action switch
        {
            "start" => ws.StartReplace(id, body, Origin(ctx)),
            "part" => ws.PartUrl(ws.Replacement(body.TicketId, id), body.PartNumber, Origin(ctx)),
            "complete" => ws.Complete(ws.Replacement(body.TicketId, id), body.Parts, null),
            "abort" => ws.Abort(ws.Replacement(body.TicketId, id)),
            _ => throw new Fail(400, "Unknown action."),
        }));
        app.MapPost("/api/transfers/lease", (LeaseRequest body) => Json(() => ws.Lease(body)));

        // Storage links
        app.MapPut("/storage/{**key}", async (string key, HttpRequest request, HttpResponse response) =>
        {
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            response.Headers.ETag = ws.Locked(() => ws.Store(key, buffer.ToArray()));
            return Results.Ok();
        });
        app.MapGet("/storage/{**key}", (string key) => Results.Bytes(ws.Locked(() => ws.Blob(key)), "application/octet-stream"));
        return app;
    }
}

/// <summary>A refused call: the status code and the message of its {"error"} body.</summary>
public sealed class Fail(int status, string message) : Exception(message)
{
    public int Status => status;
}

public record ExchangeRequest(string Action, string Code, string Verifier, string? DeviceName);
public record RefreshRequest(string RefreshToken);
public record NewFolder(string Name, string GroupId, string? ParentId, string ClientRequestId);
public record NewUpload(string ClientRequestId, string FileName, string MimeType,
    [property: JsonConverter(typeof(FlexibleInt64Converter))] long SizeBytes, string GroupId, string? FolderId);
public record PartRequest(string FileId, string UploadId, string S3Key, int PartNumber);
public record PartEtag(int PartNumber, string Etag);
public record CompleteRequest(string FileId, string UploadId, string S3Key,
    [property: JsonConverter(typeof(FlexibleInt64Converter))] long SizeBytes, List<PartEtag> Parts);
public record FileRequest(string FileId);
public record ContentUploadRequest(string Action, string? TicketId, string? ClientRequestId, string? MimeType,
    [property: JsonConverter(typeof(FlexibleInt64Converter))] long SizeBytes, int BaseVersion, bool Multipart, int PartNumber, List<PartEtag>? Parts);
public record LeaseRequest(string Action, string? LeaseId, string? GroupId, string? FolderId, string? ClientRequestId, string? FileId, string? TicketId);
