// Stands in for IPFS (web3.storage): a content-addressed in-memory store for uploads, and its HTTP gateway
// https://{cid}.ipfs.w3s.link/ answering the content with its content type.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Welrodex.Stubs.Servers;

public record IpfsContent(byte[] Bytes, string ContentType);

public class IpfsStore
{
    private readonly ConcurrentDictionary<string, IpfsContent> _items = new();

    /// <summary>Stores the bytes and answers their CIDv1 (raw codec, sha2-256) in lowercase base32 with the 'b' prefix.</summary>
    public string Add(byte[] bytes, string contentType)
    {
        var cid = Cid(bytes);
        _items[cid] = new IpfsContent(bytes, contentType);
        return cid;
    }

    public async Task<string> Add(IFormFile file, string contentType)
    {
        using var stream = new MemoryStream();
        await file.CopyToAsync(stream);
        return Add(stream.ToArray(), contentType);
    }

    public IpfsContent? Get(string cid) => _items.TryGetValue(cid.ToLowerInvariant(), out var item) ? item : null;

    public static string Cid(byte[] bytes)
    {
        // version 1, raw codec 0x55, multihash: sha2-256 (0x12), 32 bytes long (0x20), digest
        byte[] cid = [0x01, 0x55, 0x12, 0x20, .. SHA256.HashData(bytes)];
        return "b" + Base32(cid);
    }

    private static string Base32(byte[] data)
    {
        const string alphabet = "abcdefghijklmnopqrstuvwxyz234567";
        var text = new System.Text.StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            for (bits += 8; bits >= 5; bits -= 5)
                text.Append(alphabet[(buffer >> (bits - 5)) & 31]);
        }
        if (bits > 0)
            text.Append(alphabet[(buffer << (5 - bits)) & 31]);
        return text.ToString();
    }

    /// <summary>The content type to keep for an uploaded file: text gets an explicit utf-8 charset.</summary>
    public static string ContentTypeOf(IFormFile file)
    {
        var type = string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType;
        if (type == "application/octet-stream" && Path.GetExtension(file.FileName).ToLowerInvariant() is ".txt")
            type = "text/plain";
        return type.StartsWith("text/") && !type.Contains("charset") ? type + "; charset=utf-8" : type;
    }
}

public static class IpfsGateway
{
    public static void MapIpfsGateway(this IEndpointRouteBuilder app) =>
        app.MapGet("/", (HttpContext context, IpfsStore store) =>
        {
            var cid = context.Request.Host.Host.Split('.')[0];
            return store.Get(cid) is { } item ? Results.Bytes(item.Bytes, item.ContentType) : Results.NotFound();
        }).RequireHost("*.ipfs.w3s.link");

    /// <summary>The one file of a multipart upload, whatever its field name.</summary>
    public static async Task<IFormFile?> ReadSingleFile(HttpRequest request) =>
        request.HasFormContentType ? (await request.ReadFormAsync()).Files.FirstOrDefault() : null;
}
