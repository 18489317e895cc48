// Stands in for the Welrodex API (WelrodexServiceEndpoint, here http://localhost:5100/welrodex/): the workflow
// template, workflows made from it, the contract source generated from a workflow, and file uploads to IPFS.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Welrodex.Stubs.Servers;

/// <summary>
/// Keeps workflows in a singleton in-memory dictionary under the 32-hex-digit id that
/// Workflow/Create answers, so the two Print endpoints and MarkAsDeployed find a workflow only
/// while the process runs and answer 404 for any other id. Create takes the title from the spec's
/// JSON Title string, or empty when the body has none or isn't JSON, and MarkAsDeployed replaces
/// the chain settings with its own query, minus id. The printed sources use nothing of the spec but
/// that title, stripped to word characters, spaces, hyphens, dots and colons.
/// </summary>
public class Workflow(string spec, string title)
{
    public string Spec { get; } = spec;
    public string Title { get; } = title;
    public Dictionary<string, string> Chain { get; set; } = new();
    public string? Abi { get; set; }
    public bool IsDeployed { get; set; }
}

public class WorkflowStore
{
    public const string TemplateName = "Accept invoices Template";

    public static readonly string TemplateSpec = JsonSerializer.Serialize(new
    {
        Title = TemplateName, Trigger = "Payment to the contract", Steps = new[] { "Record invoice", "Run the automations" },
    });

    public ConcurrentDictionary<string, Workflow> Workflows { get; } = new();
}

public static partial class WelrodexApi
{
    public static void MapWelrodexApi(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/welrodex");

        api.MapGet("Workflow/GetByUrl", (string url) =>
            url == WorkflowStore.TemplateName ? Results.Json(new { Spec = WorkflowStore.TemplateSpec }) : Results.NotFound());

        // The body is the spec as text; the query holds the chain settings.
        api.MapPost("Workflow/Create", async (HttpRequest request, WorkflowStore store) =>
        {
            var spec = await ReadText(request);
            var id = Guid.NewGuid().ToString("N");
            store.Workflows[id] = new Workflow(spec, TitleOf(spec)) { Chain = ChainSettings(request) };
            return Results.Text(id);
        });

        api.MapGet("Compile/Solidity/Print", (string id, WorkflowStore store) =>
            store.Workflows.TryGetValue(id, out var workflow) ? Results.Text(Solidity(workflow.Title)) : Results.NotFound());

        api.MapGet("Compile/AssemblyScript/Print", (string id, WorkflowStore store) =>
            store.Workflows.TryGetValue(id, out var workflow) ? Results.Text(AssemblyScript(workflow.Title)) : Results.NotFound());

        // The body is the ABI as hyphen-separated hex of its ASCII bytes ("61-62" for "ab"); empty for none.
        api.MapPost("Workflow/MarkAsDeployed", async (HttpRequest request, string id, WorkflowStore store) =>
        {
            if (!store.Workflows.TryGetValue(id, out var workflow))
                return Results.NotFound();
            var hex = (await ReadText(request)).Trim().Replace("-", "");
            try
            {
                workflow.Abi = hex.Length == 0 ? null : Encoding.ASCII.GetString(Convert.FromHexString(hex));
            }
            catch (FormatException)
            {
                return Results.BadRequest("The body is not hyphen-separated hex");
            }
            workflow.Chain = ChainSettings(request);
            workflow.IsDeployed = true;
            return Results.Text($"Workflow {id} deployed");
        });

        api.MapPost("Upload", async (HttpRequest request, IpfsStore ipfs) =>
            await IpfsGateway.ReadSingleFile(request) is { } file
                ? Results.Json(new { cid = await ipfs.Add(file, IpfsStore.ContentTypeOf(file)) })
                : Results.BadRequest("One file is expected"));
    }

    private static async Task<string> ReadText(HttpRequest request) =>
        await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();

    private static Dictionary<string, string> ChainSettings(HttpRequest request) =>
        request.Query.Where(q => q.Key != "id").ToDictionary(q => q.Key, q => q.Value.ToString());

    private static string TitleOf(string spec)
    {
        try { return JsonNode.Parse(spec)?["Title"]?.GetValue<string>() ?? ""; }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return ""; }
    }

    // The title goes into a one-line comment: keep it to plain characters.
    [GeneratedRegex(@"[^\w \-.:]")]
    private static partial Regex Unsafe();

    // Compiles with solc 0.8.20 without warnings (the client refuses any compiler message).
    private static string Solidity(string title) => $$"""
        // SPDX-License-Identifier: MIT
        pragma solidity ^0.8.20;

        // Workflow: {{Unsafe().Replace(title, "")}}
        // Payments to the contract become invoices; the accountants the owner adds process them.
        contract InvoiceWorkflow {
            address public immutable owner = msg.sender;
            mapping(address => bool) public accountants;
            uint256 public invoiceCount;

            event AccountantAdded(address indexed accountant);
            event InvoiceCreated(uint256 indexed id, address indexed from, uint256 amount, string article);

            function addAccountant(address accountant) external {
                require(msg.sender == owner, "Only the owner adds accountants");
                accountants[accountant] = true;
                emit AccountantAdded(accountant);
            }

            function pay(string calldata article) external payable {
                require(msg.value > 0, "Nothing paid");
                emit InvoiceCreated(invoiceCount++, msg.sender, msg.value, article);
                (bool sent, ) = payable(owner).call{value: msg.value}("");
                require(sent, "Forwarding the payment failed");
            }
        }

        """;

    // Plain AssemblyScript (no near-sdk), compiles with the assemblyscript npm package.
    private static string AssemblyScript(string title) => $$"""
        // Workflow: {{Unsafe().Replace(title, "")}}
        // Near contract: payments become invoices; the accountants added here process them.
        const accountants = new Set<string>();
        const invoices = new Array<string>();

        export function addAccountant(address: string): void {
          accountants.add(address);
        }

        export function isAccountant(address: string): bool {
          return accountants.has(address);
        }

        export function pay(from: string, amount: u64, article: string): i32 {
          invoices.push(from + ";" + amount.toString() + ";" + article);
          return invoices.length - 1;
        }

        """;
}
