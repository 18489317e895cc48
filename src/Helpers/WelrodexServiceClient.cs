/*
 * Typed client for the Welrodex service, built on ServiceClientBase with the WelrodexAPI client
 * name and the WelrodexServiceEndpoint setting. Each method passes an endpoint path and name-value
 * query pairs to the base helpers. It covers printing compiled Solidity or AssemblyScript,
 * fetching the template workflow, creating a workflow for an account's chain settings, marking a
 * workflow deployed, and uploading files for IFileUploader.
 */
using System;
using System.Threading.Tasks;
using Blazored.LocalStorage;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.App.Model.Interfaces;
using Welrodex.Model;
// ReSharper disable UseAwaitUsing
// ReSharper disable ConvertToUsingDeclaration

namespace Welrodex.Ada.Client.Lib.Helpers;

public class WorkflowContainerDto
{
    public string? Spec { get; set; }
}

public class WelrodexServiceClient : Welrodex.Lib.Helpers.ServiceClientBase, IFileUploader
{
    /// <summary>
    /// Workflow name sent as the url parameter when looking up the template workflow.
    /// </summary>
    public const string AcceptInvoicesTemplateName = "Accept invoices Template";

    public WelrodexServiceClient(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILocalStorageService localStorage)
        : base(httpClientFactory, configuration, localStorage, "WelrodexAPI", "WelrodexServiceEndpoint") { }

    public async Task<string?> PrintSolidity(string id) => await GetString("Compile/Solidity/Print", ("Id", id));

    public async Task<string?> PrintNear(string id) => await GetString("Compile/AssemblyScript/Print", ("Id", id));

    public async Task<WorkflowContainerDto?> GetTemplateWorkflow() => 
        await GetJson<WorkflowContainerDto>("Workflow/GetByUrl", new JsonSerializerOptions().ConfigureAdaDtoInheritance(), ("url", AcceptInvoicesTemplateName));

    /// <summary>
    /// The chain and blockchain kind enums are sent as their integer values, along with the NEAR
    /// mainnet and testnet names.
    /// </summary>
    public async Task<string?> CreateNewWorkflow(string spec, AccountMetadata account) =>
        await PostString(
            "Workflow/Create", 
            spec,
            ("selectedChain", ((int)account.SelectedChain).ToString()),
            ("selectedBlockchainKind", ((int)account.SelectedBlockchainKind).ToString()),
            ("mainnetName", account.NearMainnet),
            ("testnetName", account.NearTestnet)
        );

    /// <summary>
    /// A non-null ABI is sent as its ASCII bytes written as dash-separated hex pairs, so "ab"
    /// becomes "61-62"; characters outside ASCII become 3F.
    /// </summary>
    public async Task<string> MarkAsDeployed(string id, AccountMetadata account, string? abi) =>
        await PostString(
            "Workflow/MarkAsDeployed", 
            abi == null ? null : BitConverter.ToString(Encoding.ASCII.GetBytes(abi)),
            ("id", id),
            ("selectedChain", ((int)account.SelectedChain).ToString()),
            ("selectedBlockchainKind", ((int)account.SelectedBlockchainKind).ToString()),
            ("mainnetName", account.NearMainnet),
            ("testnetName", account.NearTestnet)
        );

    /// <summary>
    /// Returns only the cid of the upload result, which serves as the file's identifier.
    /// </summary>
    public async Task<string?> UploadFile(string fileName, string content) 
    {
        var response = await UploadFile<Welrodex.Lib.Data.FileUploadResult>("Upload", content, fileName);
        return response.cid;
    }
}
