// Stands in for the Ada WebAPI (ServiceEndpoint, here http://localhost:5100/ada/): accountants, their invoices,
// Ada's key pairs, the processing of invoices (InvoiceAutomation) and logo uploads. The caller's user id is the bearer token ("Authorization: Bearer <user name>").
using System.Collections.Concurrent;
using Welrodex.Ada.App.Model;
using Welrodex.Cryptography;
using Welrodex.Lib.Data;

namespace Welrodex.Stubs.Servers;

public class AdaStore
{
    public ConcurrentDictionary<string, Accountant> Accountants { get; } = new();

    /// <summary>Ada's key pair for each accountant, the last GeneratePublicKey made: the private key never leaves.</summary>
    public ConcurrentDictionary<string, Keys> AdaKeys { get; } = new();

    /// <summary>The mails the automations sent.</summary>
    public ConcurrentQueue<Mail> Outbox { get; } = new();

    public ConcurrentDictionary<string, List<Invoice>> Invoices { get; } = new();

    public List<Invoice> InvoicesOf(string accountantId)
    {
        var list = Invoices.GetOrAdd(accountantId, _ => new List<Invoice>());
        lock (list)
            return list.ToList();
    }
}

public static class AdaApi
{
    private static readonly string[] LogoTypes = ["image/png", "image/gif", "image/jpeg"];

    /// <summary>The user id sent as the bearer token, or null without one.</summary>
    private static string? Caller(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && header[7..].Trim() is { Length: > 0 } user ? user : null;

    /// <summary>401 without a token, 403 when the accountant belongs to another user, null when the call may go on.</summary>
    private static IResult? Deny(HttpRequest request, AdaStore store, string accountantId) =>
        Caller(request) is not { } caller ? Results.Unauthorized()
        : store.Accountants.TryGetValue(accountantId, out var stored) && !string.IsNullOrEmpty(stored.User) && stored.User != caller
            ? Results.StatusCode(StatusCodes.Status403Forbidden) : null;

    public static void MapAdaApi(this IEndpointRouteBuilder app)
    {
        var ada = app.MapGroup("/ada");

        ada.MapPost("Accountant/Upsert", (HttpRequest request, Accountant accountant, AdaStore store) =>
        {
            lock (store)
            {
                if (Deny(request, store, accountant.Id) is { } denied)
                    return denied;
                if (string.IsNullOrEmpty(accountant.User))
                    accountant.User = Caller(request);
                store.Accountants[accountant.Id] = accountant;
            }
            return Results.Ok();
        });

        // Unknown ids answer JSON null (Results.Json would answer an empty body).
        ada.MapGet("Accountant/GetById", (string id, AdaStore store) => store.Accountants.TryGetValue(id, out var accountant)
            ? Results.Json(accountant) : Results.Text("null", "application/json"));

        ada.MapGet("Accountant/List", (HttpRequest request, AdaStore store) =>
        {
            if (Caller(request) is not { } caller)
                return Results.Unauthorized();
            var accountants = store.Accountants.Values.Where(a => a.User == caller || a.IsActive).ToList();
            accountants.ForEach(a => a.InvoiceCount = store.InvoicesOf(a.Id).Count);
            return Results.Json(accountants);
        });

        // The body (the accountant) is ignored: the id says which one.
        ada.MapPost("Accountant/Delete", (HttpRequest request, string id, AdaStore store) =>
        {
            if (Deny(request, store, id) is { } denied)
                return denied;
            store.Accountants.TryRemove(id, out _);
            store.AdaKeys.TryRemove(id, out _);
            return Results.Ok();
        });

        ada.MapGet("Accountant/GeneratePublicKey", (HttpRequest request, string id, AdaStore store) =>
        {
            if (Deny(request, store, id) is { } denied)
                return denied;
            var keys = new Mnemonic().GetKeyPair(id);
            store.AdaKeys[id] = keys;
            return Results.Text(keys.PublicKey);
        });

        ada.MapGet("Invoice/List", (string id, AdaStore store) => Results.Json(store.InvoicesOf(id)));

        // Re-runs the invoice's automations with the accountant as it is stored now.
        ada.MapGet("Invoice/Reprocess", (HttpRequest request, string id, string accountantId, AdaStore store, InvoiceAutomation automation) =>
        {
            if (Deny(request, store, accountantId) is { } denied)
                return denied;
            if (store.InvoicesOf(accountantId).FirstOrDefault(i => i.Id == id) is not { } invoice)
                return Results.NotFound();
            automation.Run(store.Accountants[accountantId], invoice);
            return Results.Text($"Invoice {id} reprocessed");
        });

        // Stands in for the chain feed: a payment to the accountant's contract becomes an invoice and is processed.
        ada.MapPost("Invoice/Add", (string accountantId, Invoice invoice, AdaStore store, InvoiceAutomation automation) =>
        {
            if (!store.Accountants.TryGetValue(accountantId, out var accountant))
                return Results.NotFound();
            if (string.IsNullOrEmpty(invoice.Id))
                invoice.Id = Guid.NewGuid().ToString();
            if (invoice.CreatedAt == default)
                invoice.CreatedAt = DateTime.UtcNow;
            automation.Run(accountant, invoice);
            var list = store.Invoices.GetOrAdd(accountantId, _ => new List<Invoice>());
            lock (list)
                list.Add(invoice);
            return Results.Json(invoice);
        });

        // png, gif or jpg (by extension or content type) go to IPFS; the answer is the gateway address.
        ada.MapPost("UploadLogo", async (HttpRequest request, string id, IpfsStore ipfs) =>
        {
            var file = await IpfsGateway.ReadSingleFile(request);
            var type = LogoTypes.Contains(file?.ContentType) ? file!.ContentType
                : Path.GetExtension(file?.FileName ?? "").ToLowerInvariant() switch
                {
                    ".png" => "image/png", ".gif" => "image/gif", ".jpg" or ".jpeg" => "image/jpeg", _ => null,
                };
            if (file == null || type == null)
                return Results.Json(new FileUploadResult { message = "Only png, gif or jpg logos can be uploaded" });
            var cid = await ipfs.Add(file, type);
            return Results.Json(new FileUploadResult { cid = $"https://{cid}.ipfs.w3s.link/" });
        });
    }
}
