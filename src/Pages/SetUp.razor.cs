/*
 * Drives a setup page for one accountant record. It loads or creates the record from the route Id
 * and saves it back through the account service after each edit. It also deploys an invoice
 * workflow contract for the chosen chain. OnParametersSetAsync must run before any handler,
 * because it assigns _accountant and ValidationContext, which Save, Deploy and UploadLogo all use
 * without null checks. Deploy chains several steps: a workflow template, a remote compile call, a
 * JavaScript deploy and an addAccountant call. It then saves the deployed state and reports it to
 * the workflow service. Failures in Deploy and UploadLogo are shown as a message instead of
 * propagating.
 */
using Flurl.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Lib.Data;
using Welrodex.Lib.Helpers;
using Welrodex.Lib.Services;
using Welrodex.Lib.Shared;
using Welrodex.Lib.Shared.Blockchain;
using Welrodex.Model;
using Welrodex.Model.Services;

namespace Welrodex.Ada.Client.Lib.Pages;


[Authorize]
[Route("/setup/{Id?}")]
public partial class SetUp : ComponentBase
{
    #region Inject

    [Inject] private NetworkService NetworkService { get; set; }
    [Inject] IJSRuntime JsRunTime { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }

    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
    [Inject] WelrodexServiceClient WelrodexClient { get; set; }

    [Inject] private AccountServiceClient Client { get; set; }

    #endregion

    /// <summary>
    /// Optional route segment; when it is absent, the page redirects to a route that carries a
    /// newly created Id.
    /// </summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>
    /// Null until OnParametersSetAsync runs; every handler below dereferences it directly.
    /// </summary>
    private Accountant? _accountant;
    private bool _authenticated = false;

    private EditContext? ValidationContext { get; set; }


    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        var authResult = await AuthenticationStateProvider.Authenticate();

        _authenticated = authResult.IsAuthenticated;
    }

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();


        // Loads only when the Id differs from the accountant held, so later parameter updates with
        // the same Id keep the in-memory record and don't overwrite edits.
        if (!string.IsNullOrWhiteSpace(Id) && _accountant?.Id != Id)
        {
            _accountant = await Client.GetAccountantById(Id);
        }

        // With no Id a fresh Accountant is used, and its Id drives the redirect below. When the
        // lookup returns null, the fresh Accountant takes the Id in the address, so a reload
        // before the first save keeps the same accountant.
        _accountant ??= string.IsNullOrWhiteSpace(Id) ? new Accountant() : new Accountant { Id = Id };

        // Example: visiting /setup creates an Accountant and navigates to /setup/ plus its new Id,
        // which runs this method again with Id set and matching _accountant.Id, so no lookup
        // happens.
        if (string.IsNullOrWhiteSpace(Id))
        {
            NavigationManager.NavigateTo("/setup/" + _accountant.Id);
        }

        // Rebuilt on each parameter set so that Deploy validates the accountant object currently
        // held.
        ValidationContext = new EditContext(_accountant);

        // A negative edit step sends the user away from setup, through the NavigationManager
        // overload that takes the accountant.
        if (_accountant.EditStep < 0)
        {
            NavigationManager.NavigateTo(_accountant);
        }
    }

    /// <summary>
    /// Receives the wallet picked in the chain selector and keeps it for the connection check in
    /// Deploy, saving the accountant before the page rerenders.
    /// </summary>
    private async Task BlockChainSelectorUpdate(IWallet wallet)
    {
        _wallet = wallet;

        await Save();

        StateHasChanged();
    }


    /// <summary>
    /// Every edit handler goes through here, so each change is persisted immediately rather than on
    /// a final submit.
    /// </summary>
    private async Task Save()
    {
        await Client.SaveAccountant(_accountant);
    }

    private async Task ChangeName(ChangeEventArgs arg)
    {
        _accountant.Name = arg.Value?.ToString();
        await Save();
    }

    /// <summary>
    /// Saving before navigating lets the key configuration page load the latest state for the same
    /// Id.
    /// </summary>
    private async Task Next()
    {
        await Save();
        NavigationManager.NavigateTo("/keyconfig/" + _accountant.Id);
    }

    /// <summary>
    /// Assigned only by BlockChainSelectorUpdate; until then, Deploy stops with the
    /// wallet-not-connected message.
    /// </summary>
    private IWallet _wallet;


    /// <summary>
    /// Shape of the JavaScript result of the addAccountant call; a non-null error aborts Deploy
    /// before anything is saved.
    /// </summary>
    public class AddAccountantResponse
    {
        public string error { get; set; }
        public string item { get; set; }
    }

    private async Task Deploy()
    {
        try
        {
            // Returns without any message when validation fails, before the spinner is shown.
            if (!ValidationContext.Validate())
            {
                return;
            }

            if (_wallet?.IsConnected != true)
            {
                throw new Exception("Wallet not connected!");
            }


            await JsRunTime.InvokeVoidAsync("MyLib.ShowSpinner", "Creating new invoice workflow");
            // The template spec has its template name replaced by a per-accountant name, so each
            // accountant gets its own workflow built from the shared template.
            var workflowString = (await WelrodexClient.GetTemplateWorkflow())
                .Spec.Replace(WelrodexServiceClient.AcceptInvoicesTemplateName, "Ada accountant " + _accountant.Id);

            var workflowId = await WelrodexClient.CreateNewWorkflow(workflowString, _accountant);

            await JsRunTime.InvokeVoidAsync("MyLib.ShowSpinner", "Creating smart contract from workflow");

            // Near gets Rust source from the workflow and every other chain gets Solidity,
            // matching the two compile branches below.
            var code = _accountant.SelectedChain == Blockchain.Near
                ? await WelrodexClient.PrintNear(workflowId)
                : await WelrodexClient.PrintSolidity(workflowId);

            await JsRunTime.InvokeVoidAsync("MyLib.ShowSpinner",
                "Compiling and deploying to " + _accountant?.SelectedBlockchainKind.ToString().ToLower());

            // The network is chosen from the island of the selected blockchain kind and is passed
            // to every JavaScript deploy and call below.
            var network = NetworkService.GetNetwork(_accountant.GetIsland(_accountant.SelectedBlockchainKind));

            // Stays null on the Near path, so MarkAsDeployed receives an ABI only for Solidity
            // deployments.
            string abi = null;

            if (_accountant.SelectedChain == Blockchain.Near)
            {
                var compilationResponse = await "https://compiler.example/compile"
                    .PostJsonAsync(new { rustCode = code }).ReceiveJson();

                string error = compilationResponse.error as string;
                string data = compilationResponse.data as string;

                // A compile error here closes the modals and alerts, then returns without saving,
                // whereas the Solidity branch throws into the catch.
                if (!string.IsNullOrEmpty(error))
                {
                    await JsRunTime.InvokeVoidAsync("MyLib.CloseAllModals");
                    await JsRunTime.InvokeVoidAsync("alert", "Error! " + error);
                    return;
                }

                var address = await JsRunTime.InvokeAsync<string>("MyLib.DeployContractFromJson",
                    network,
                    _accountant.GetAddress(_accountant.SelectedBlockchainKind), data);

                // Passes the address already stored for the selected kind twice, with a fixed
                // literal account as the addAccountant argument.
                var response = await JsRunTime.InvokeAsync<AddAccountantResponse>("MyLib.RunMethod", network, _accountant.GetAddress(_accountant.SelectedBlockchainKind),
                    _accountant.GetAddress(_accountant.SelectedBlockchainKind), "addAccountant", new Dictionary<string, object>{
                        {"address", "accountant-ada.testnet"}});

                if (response.error != null)
                {
                    throw new Exception(response.error);
                }
            }
            else
            {
                var compile = await "https://compiler.example/solCompile".PostJsonAsync(new
                    {
                        solidityStr = code,
                        optimizationOn = 5,
                        version = "0.8.20",
                    }
                ).ReceiveJson<EthereumRpcBasedWallet.CompilationResponse>();

                // Compiler diagnostics are checked before the top-level error field, and only the
                // first diagnostic's message is reported.
                if (compile.data?.errors?.Any() == true)
                {
                    throw new Exception("Error! " + compile.data.errors.First().formattedMessage);
                }

                if (!string.IsNullOrWhiteSpace(compile.error))
                {
                    throw new Exception("Error! " + compile.error);
                }

                // Takes the first compiled source entry and, within it, the first contract whose
                // name contains InvoiceWorkflow; missing data or no matching name yields null for
                // the check below.
                var contract = compile.data?.contracts?.First().Value
                    ?.FirstOrDefault(x => x.Key.Contains("InvoiceWorkflow")).Value;

                if (contract == null)
                {
                    throw new Exception("Cannot find InvoiceWorkflow class from compiled output.");
                }

                // The serialized ABI is reused for the deploy, the addAccountant call and
                // MarkAsDeployed.
                abi = JsonConvert.SerializeObject(contract.abi);

                var address = await JsRunTime.InvokeAsync<string>("MyLib.EthereumDeploy", network,
                    abi, contract.evm.bytecode);

                // The address is stored lowercased, while the following call receives it exactly
                // as returned.
                _accountant.SetAddress(_accountant.SelectedBlockchainKind, address.ToLower());
                var response = await JsRunTime.InvokeAsync<AddAccountantResponse>("MyLib.RunMethodEthereum", network, abi, address,
                    "addAccountant", new Dictionary<string, object>{
                        {"address", "0xbA99239345Cc124a40BFecfe63Aa30496D8a0D30"}});

                if (response.error != null)
                {
                    throw new Exception(response.error);
                }
            }


            await JsRunTime.InvokeVoidAsync("MyLib.ShowSpinner", "Finishing up...");


            // Only the first step advances to KeyConfig; an accountant already past it keeps its step.
            if (_accountant.EditStep == AccountantEditStep.Details)
            {
                _accountant.EditStep = AccountantEditStep.KeyConfig;
            }

            // Deployment state is saved before MarkAsDeployed, so if that call fails the
            // accountant stays marked deployed and the catch only shows the message.
            _accountant.DeployedAt = DateTimeOffset.Now;
            _accountant.IsDeployed = true;
            await Save();


            await WelrodexClient.MarkAsDeployed(workflowId, _accountant, abi);

            await JsRunTime.InvokeVoidAsync("MyLib.HideSpinner", "Done!", true);


            NavigationManager.NavigateTo(_accountant);
        }
        catch (Exception e)
        {
            // Every exception thrown above, including the wallet and compile errors, ends here as
            // a user message.
            await JsRunTime.InvokeVoidAsync("MyLib.ShowMessage", e.Message);
        }
    }

    /// <summary>
    /// Uploads the chosen file with the accountant Id as an extra field. A non-empty message in the
    /// result is shown as an error; otherwise the returned cid becomes the logo and is saved.
    /// </summary>
    private async Task UploadLogo(InputFileChangeEventArgs inputFileChangeEventArgs)
    {
        try
        {
            var result = await Client.UploadFile<FileUploadResult>("UploadLogo", inputFileChangeEventArgs, null, ("id", _accountant.Id)
            );

            if (!string.IsNullOrWhiteSpace(result?.message))
            {
                await JsRunTime.InvokeVoidAsync("MyLib.ShowMessage", result.message);
            }
            else
            {
                _accountant.Logo = result.cid;
                await Save();
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            await JsRunTime.InvokeVoidAsync("MyLib.ShowMessage", e.Message);
        }
    }
}
