/*
 * Shows an authorized Blazor page, built by hand with RenderTreeBuilder, where an accountant edits
 * its own contact vCard and an encrypted address book of other vCards. OnParametersSetAsync loads
 * the accountant for Id, picks the mode from its edit step and prepares its own vCard. Until an
 * AccountantUnlocker reports the accountant unlocked, that unlocker replaces the page body. After
 * that, SetState decrypts the stored book into _contacts, which the cards, the modal editor,
 * upload, add, update and delete change only in memory. Next encrypts and stores the list, grants
 * key access, advances the edit step, saves and moves on to the automation page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.App.Model.Helpers;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Ada.Client.Lib.Shared;
using Welrodex.Cryptography;
using Welrodex.Lib.Helpers;
using VCards;
using VCards.Models;
using VCards.Serializer;
using VCards.Types;

namespace Welrodex.Ada.Client.Lib.Pages;

/// <summary>
/// The optional Id segment names the accountant to load; when no accountant is loaded,
/// OnParametersSetAsync sends the user to the root page instead.
/// </summary>
[Authorize]
[Route("/contacts/{Id?}")]
public class Contacts: ComponentBase
{
    #region Services Injected

    [Inject] private IJSRuntime JsRunTime { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
    /// <summary>
    /// Supplies the mnemonic and password that SetState passes to the address book decryption.
    /// </summary>
    [Inject] private MnemonicServiceClient Mnemonics { get; set; }
    /// <summary>
    /// Loads, stores and grants access to the encrypted address book.
    /// </summary>
    [Inject] private EncryptionServiceClient Encryption { get; set; }
    /// <summary>
    /// Fetches and saves the accountant and generates the extra public key that Next grants access
    /// to.
    /// </summary>
    [Inject] private AccountServiceClient Client { get; set; }
    
    #endregion

    /// <summary>
    /// Compared with _accountant.Id on each parameter set, so the accountant is fetched again only
    /// when this value changes.
    /// </summary>
    [Parameter] public string Id { get; set; }
    #region Fields

    /// <summary>
    /// Null until OnParametersSetAsync fetches it; BuildRenderTree renders nothing while it is
    /// null.
    /// </summary>
    private Accountant _accountant;
    /// <summary>
    /// Set only through the unlocker's UnlockedChanged callback; it gates the page body, the footer
    /// buttons and SetState.
    /// </summary>
    private bool _unlocked;
    /// <summary>
    /// Null means the book of the current accountant is not loaded yet; a change of Id resets it to
    /// null, and SetState fills it once per accountant.
    /// </summary>
    private List<VCard> _contacts;
    /// <summary>
    /// Holds the message of a failed book load; Next refuses to store while it is set, and it
    /// clears only when Id changes.
    /// </summary>
    private string _loadError;
    /// <summary>
    /// The accountant's own vCard, edited in self mode and summarised at the top of the address
    /// book view.
    /// </summary>
    private VCard _contactInfo;
    /// <summary>
    /// The vCard open in the modal; a card click or AddNewContact sets it, and DeleteContact clears
    /// it.
    /// </summary>
    private VCard _contact;
    private ContactEditMode _mode = ContactEditMode.SelfContact;
    /// <summary>
    /// Captured from the modal's editor; UpdateContact reads the edited vCard from it.
    /// </summary>
    private ContactEditor _contactEditor;
    /// <summary>
    /// Captured when the unlocker is rendered, so it stays null until the page has been shown
    /// locked once.
    /// </summary>
    private AccountantUnlocker _unlocker;
    /// <summary>
    /// Captured from the self-contact editor; SaveContactInfo reads from it, so it holds a value
    /// only after self mode has been rendered.
    /// </summary>
    private ContactEditor _orgEditor;
    /// <summary>
    /// Makes OnAfterRender subscribe to the unlocker's event only once.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// SelfContact edits the accountant's own details; AddressBook shows that summary and the list
    /// of other contacts.
    /// </summary>
    private enum ContactEditMode { SelfContact, AddressBook}
    #endregion

    #region Rendering

    /// <summary>
    /// Renders the header, the body, the modal and the footer in that order. The body is the
    /// unlocker while locked and otherwise depends on _mode. The sequence numbers are fixed
    /// constants that Blazor uses to diff renders, so each call site must keep its own unchanging
    /// number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_accountant == null)
        {
            return;
        }

        RenderHeader(builder);

        if (_unlocked)
        {
            if (_mode == ContactEditMode.SelfContact)
            {
                RenderSelfContact(builder);
            }
            else
            {
                RenderAddressBook(builder);
            }
        }
        else
        {
            RenderUnlocker(builder);
        }

        RenderEditModal(builder);
        RenderFooter(builder);
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "col col-6");
        // The heading reads "Address book" whenever the page is locked, whatever the mode.
        if (!_unlocked || _mode == ContactEditMode.AddressBook)
        {
            builder.AddMarkupContent(8, "<h1>Address book</h1>");
        }
        else
        {
            builder.AddMarkupContent(9, "<h1>My details</h1>");
        }
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "col col-6 right");
        // Shows the editor step indicator for the loaded accountant.
        builder.OpenComponent<EditorSteps>(14);
        builder.AddAttribute(15, "Accountant", _accountant);
        builder.CloseComponent();
        builder.CloseElement();

        // The hint about filling in details appears only in unlocked self mode.
        if (_unlocked && _mode == ContactEditMode.SelfContact)
        {
            builder.AddMarkupContent(16,
                "<div class=\"col col-12\"><div class=\"frame111-frame127\">" +
                "<img src=\"_content/Welrodex.Ada.Client.Lib/assets/icon_info.svg\" alt=\"24generalinfo2761953\" class=\"frame111-image24generalinfo\">" +
                "<span class=\"frame111-text10 smsm-Regular\">Please fill in your entities contact details. They will be used when generating invoices.</span>" +
                "</div></div>");
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Binds the editor to _contactInfo and keeps a reference to it, so SaveContactInfo can read
    /// the edited vCard.
    /// </summary>
    private void RenderSelfContact(RenderTreeBuilder builder)
    {
        builder.OpenElement(17, "section");
        builder.OpenComponent<ContactEditor>(19);
        builder.AddAttribute(20, "Contact", _contactInfo);
        builder.AddComponentReferenceCapture(21, value => _orgEditor = (ContactEditor)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Lists the accountant's own details read from _contactInfo, then the add and upload controls,
    /// then one card per loaded contact.
    /// </summary>
    private void RenderAddressBook(RenderTreeBuilder builder)
    {
        builder.OpenElement(22, "section");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "row myDetailsSection");
        builder.AddMarkupContent(27, "<div class=\"col col-6\"><h2>My details</h2></div>");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "col col-6 right");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "btnTertiary btnSmall likeAButton");
        // Returns to self mode without saving anything; the EventCallback targets this component,
        // so the page re-renders after the click.
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _mode = ContactEditMode.SelfContact));
        builder.AddContent(35, "Edit");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "col col-3");
        builder.AddMarkupContent(40, "<h3>Legal</h3>");
        builder.OpenElement(41, "ul");
        builder.OpenElement(43, "li");
        builder.AddContent(45, "Name: ");
        builder.AddContent(46, _contactInfo.Organization);
        builder.CloseElement();
        builder.OpenElement(48, "li");
        builder.AddContent(50, "Org id: ");
        // Registration, VAT and percentage values come from custom vCard extensions stored on the
        // accountant's own card.
        builder.AddContent(51, _contactInfo.GetExtension("X-ADA-ORG-REG-NR"));
        builder.CloseElement();
        // The VAT lines appear only when the extension parses as true; bool.TryParse ignores case,
        // so "true" or "True" shows them, while a missing value or "yes" hides them.
        if (bool.TryParse(_contactInfo.GetExtension("X-ADA-VAT-REQUIRED"), out var vatRequired) && vatRequired)
        {
            builder.OpenElement(52, "li");
            builder.AddContent(54, "VAT id: ");
            builder.AddContent(55, _contactInfo.GetExtension("X-ADA-VAT-NR"));
            builder.CloseElement();
            builder.OpenElement(57, "li");
            builder.AddContent(59, "VAT: ");
            builder.AddContent(60, _contactInfo.GetExtension("X-ADA-VAT-PERCENTAGE"));
            builder.CloseElement();
            builder.OpenElement(62, "li");
            builder.AddContent(64, "Jurisdiction: ");
            builder.AddContent(65, _contactInfo.GetAddress().Country);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "col col-3");
        builder.AddMarkupContent(70, "<h3>Contact info</h3>");
        builder.OpenElement(71, "ul");
        // Each address line becomes its own list item.
        foreach (var line in _contactInfo.GetAddressData())
        {
            builder.OpenElement(73, "li");
            builder.AddContent(75, line);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "col col-3");
        builder.AddMarkupContent(80, "<h3>Bank details</h3>");
        builder.OpenElement(81, "ul");
        // Each bank entry renders its bank name and account number on one line.
        foreach (BankInformation bank in _contactInfo.GetBankData())
        {
            builder.OpenElement(83, "li");
            builder.AddContent(85, bank.Bank);
            builder.AddContent(86, " ");
            builder.AddContent(87, bank.AccountNr);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "row addNewContactSection");

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "col col-5");
        builder.OpenElement(95, "button");
        builder.AddAttribute(96, "class", "btnSecondary likeAButton");
        // Bootstrap opens the modal on the client, while the onclick handler makes a blank contact
        // the one the modal edits.
        builder.AddAttribute(97, "data-bs-toggle", "modal");
        builder.AddAttribute(98, "data-bs-target", "#editVCardModal");
        builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewContact));
        builder.AddContent(101, "Add new contact");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(103, "<div class=\"col col-2\"><span class=\"orSpan\">- or - </span></div>");

        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "col col-5");
        // The label wraps the file input, so clicking the styled span opens the file picker for
        // one or more .vcf files.
        builder.OpenElement(107, "label");
        builder.AddAttribute(108, "for", "uploadVcf");
        builder.AddAttribute(109, "class", "uploadLabel");
        builder.OpenComponent<InputFile>(111);
        builder.AddAttribute(112, "multiple", "multiple");
        builder.AddAttribute(113, "id", "uploadVcf");
        builder.AddAttribute(114, "accept", ".vcf");
        builder.AddAttribute(115, "title", " ");
        builder.AddAttribute(116, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, Upload));
        builder.CloseComponent();
        builder.AddMarkupContent(118, "<span class=\"btnSecondary likeAButton\">Upload vCards</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "row");
        // Before the book is loaded, the row stays empty.
        if (_contacts != null)
        {
            foreach (var contact in _contacts)
            {
                RenderContactCard(builder, contact);
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A click on the card makes this exact list entry the modal's contact; UpdateContact and
    /// DeleteContact later find it again with IndexOf.
    /// </summary>
    private void RenderContactCard(RenderTreeBuilder builder, VCard contact)
    {
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "col col-6 likeAButton contactPoster");
        builder.AddAttribute(125, "data-bs-toggle", "modal");
        builder.AddAttribute(126, "data-bs-target", "#editVCardModal");
        builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _contact = contact));

        builder.OpenElement(129, "div");
        builder.AddAttribute(130, "class", "row");
        builder.AddMarkupContent(132,
            "<div class=\"col col-2\"><img alt=\"contact label image\" class=\"cardIcon cardIconContact\" src=\"_content/Welrodex.Ada.Client.Lib/assets/cardicon_contact.svg\"></div>");

        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "col col-7");
        // Organization cards lead with the organization name and show the person below it; every
        // other kind does the reverse.
        if (contact.Kind == Kind.Organization)
        {
            builder.OpenElement(136, "h3");
            builder.AddContent(138, contact.Organization);
            builder.CloseElement();
            builder.OpenElement(140, "span");
            builder.AddAttribute(141, "class", "subLabel");
            builder.AddContent(143, "Contact: ");
            builder.AddContent(144, contact.FormattedName);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(145, "h3");
            builder.AddContent(147, contact.FormattedName);
            builder.CloseElement();
            builder.OpenElement(149, "span");
            builder.AddAttribute(150, "class", "subLabel");
            builder.AddContent(152, "Org: ");
            builder.AddContent(153, contact.Organization);
            builder.CloseElement();
        }
        builder.OpenElement(154, "span");
        builder.AddAttribute(155, "class", "addressLabel");
        // Shows only the first address; a card with no addresses leaves the label empty.
        builder.AddContent(157, contact.Addresses.FirstOrDefault()?.ToSummary());
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "col col-3 right");
        builder.OpenElement(162, "span");
        builder.AddAttribute(163, "class", "badge bg-dark");
        // The Kind value is shown through its string form as a badge.
        builder.AddContent(165, contact.Kind);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Two-way binds Unlocked, so the callback only flips _unlocked and re-renders. Loading the
    /// book is left to LockUpdate, which OnAfterRender subscribes through the captured reference.
    /// </summary>
    private void RenderUnlocker(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AccountantUnlocker>(166);
        builder.AddAttribute(167, "Accountant", _accountant);
        builder.AddAttribute(168, "Unlocked", _unlocked);
        builder.AddAttribute(169, "UnlockedChanged", EventCallback.Factory.Create<bool>(this, value => _unlocked = value));
        builder.AddComponentReferenceCapture(170, value => _unlocker = (AccountantUnlocker)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// The modal is always in the tree and its editor follows _contact. Close only dismisses it, so
    /// a contact created by "Add new contact" stays in the list. Delete and Save act on _contact.
    /// </summary>
    private void RenderEditModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "modal fade");
        builder.AddAttribute(173, "id", "editVCardModal");
        builder.AddAttribute(174, "tabindex", "-1");
        builder.AddAttribute(175, "role", "dialog");
        builder.AddAttribute(176, "aria-labelledby", "exampleModalLabel");
        builder.AddAttribute(177, "aria-hidden", "true");

        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "modal-dialog");
        builder.AddAttribute(181, "role", "document");

        builder.OpenElement(183, "div");
        builder.AddAttribute(184, "class", "modal-content");
        builder.AddMarkupContent(186,
            "<div class=\"modal-header\"><h5 class=\"modal-title\" id=\"exampleModalLabel\">Edit contact</h5>" +
            "<button type=\"button\" class=\"close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"><span aria-hidden=\"true\">&times;</span></button></div>");

        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "modal-body row");
        builder.OpenComponent<ContactEditor>(190);
        builder.AddAttribute(191, "Contact", _contact);
        builder.AddComponentReferenceCapture(192, value => _contactEditor = (ContactEditor)value);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "modal-footer row");

        builder.OpenElement(197, "div");
        builder.AddAttribute(198, "class", "col");
        builder.AddMarkupContent(200, "<button type=\"button\" class=\"btn btn-secondary\" data-bs-dismiss=\"modal\">Close</button>");
        builder.OpenElement(201, "button");
        builder.AddAttribute(202, "type", "button");
        builder.AddAttribute(203, "class", "btn btn-secondary");
        builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteContact));
        builder.AddContent(206, "Delete");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(208, "div");
        builder.AddAttribute(209, "class", "col right");
        builder.OpenElement(211, "button");
        builder.AddAttribute(212, "type", "button");
        builder.AddAttribute(213, "class", "btn btn-primary");
        builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateContact));
        builder.AddContent(216, "Save");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The Key config button is always present. The primary button encrypts and uploads the book in
    /// address book mode, saves the own details in self mode, and is absent while the page is
    /// locked.
    /// </summary>
    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(218, "section");
        builder.AddAttribute(219, "class", "footer");
        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "row");

        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "col col-6");
        builder.OpenElement(227, "button");
        builder.AddAttribute(228, "class", "btnSecondary likeAButton");
        // Opens the key configuration page for the loaded accountant.
        builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigationManager.NavigateTo($"/keyconfig/{_accountant.Id}")));
        builder.AddContent(231, "Key config");
        builder.CloseElement();
        builder.CloseElement();

        if (_unlocked && _mode == ContactEditMode.AddressBook)
        {
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "col col-6 right");
            builder.OpenElement(235, "button");
            builder.AddAttribute(236, "class", "btnPrimary likeAButton");
            builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
            builder.AddContent(239, "Encrypt and upload");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_unlocked && _mode == ContactEditMode.SelfContact)
        {
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "col col-6 right");
            builder.OpenElement(243, "button");
            builder.AddAttribute(244, "class", "btnPrimary likeAButton");
            builder.AddAttribute(245, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveContactInfo));
            builder.AddContent(247, "Save contact info");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion

    #region Lifecycle Methods
    /// <summary>
    /// Blazor awaits this before the first OnParametersSetAsync, so authentication runs before the
    /// accountant is fetched.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        await AuthenticationStateProvider.Authenticate();
   }

    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        // The unlocker reference exists only after a locked render has captured it; the flag stops
        // a second subscription on later renders.
        if (_unlocker != null && !_initialized)
        {
            _unlocker.LockUpdateAsync += LockUpdate;
            _initialized = true;
        }
    }

    /// <summary>
    /// Fetches the accountant on a new Id and redirects when none is found. It chooses the mode and
    /// prepares the own vCard on every parameter set, then lets SetState load the book if the page
    /// is already unlocked.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();

        // The accountant and its address book are loaded again only when Id changes; later
        // parameter changes with the same Id reuse them.
        if (!string.IsNullOrWhiteSpace(Id) && _accountant?.Id != Id)
        {
            _accountant = await Client.GetAccountantById(Id);
            _contacts = null;
            _loadError = null;
        }

        if (_accountant == null)
        {
            NavigationManager.NavigateTo("/");
            return;
        }
        // An accountant that has not reached the Contacts step is sent to the page for its current
        // step.
        if (_accountant.EditStep < AccountantEditStep.Contacts)
        {
            NavigationManager.NavigateTo(_accountant);
        }

        // At the Contacts step the page opens on the own details; any later step opens the address
        // book, e.g. an accountant at Automation lands in address book mode.
        _mode = _accountant.EditStep == AccountantEditStep.Contacts 
            ? ContactEditMode.SelfContact 
            : ContactEditMode.AddressBook;

        _contactInfo = _accountant.GetContactInfoVCard();
        // An accountant without contact info gets a fresh blank vCard; an existing one is
        // sanitized before it reaches the editor.
        if (_contactInfo == null)
        {
            _contactInfo = new VCard();
            _contactInfo.AsNew();
        }
        else
        {
            _contactInfo.Sanitize();
        }
        await SetState();
    }

    /// <summary>
    /// Does nothing while locked. Once unlocked, it loads the book a single time: from encrypted
    /// storage when a URL is set and the access rights hold an entry for the accountant's own
    /// public key, otherwise as an empty new list.
    /// </summary>
    private async Task SetState()
    {
        if (_unlocked)
        {
            // The book is loaded once per accountant; later lock changes keep the list already in
            // memory.
            if (_contacts == null)
            {
                if (!string.IsNullOrWhiteSpace(_accountant.AddressBookUrl)
                    && _accountant.AddressBookAccessRights.Any(x => x.PublicKey == _accountant.PublicKey))
                {
                    var mnemonic = await Mnemonics.GetMnemonic(_accountant);
                    var password = await Mnemonics.GetPassword(_accountant);
                    
                    // The spinner stays up while loading; on success a background task closes it
                    // after one second, and on failure HideSpinner shows the error.
                    await JsRunTime.InvokeVoidAsync("MyLib.ShowSpinner",
                        "Loading encrypted address book from IPFS");
                    try
                    {
                        _contacts = await Encryption.GetAddressBook(_accountant, new Mnemonic(mnemonic), password);
                        
                        Task.Run(async () =>
                        {
                            await Task.Delay(1000);
                            await JsRunTime.InvokeVoidAsync("MyLib.CloseAllModals");
                        });
                    }
                    catch (Exception e)
                    {
                        // The page goes on with an empty list; the error stops Next from storing
                        // it over the book that failed to load.
                        _contacts = new List<VCard>();
                        _loadError = e.Message;
                        await JsRunTime.InvokeVoidAsync("MyLib.HideSpinner", e.Message, false);
                    }
                }
                else
                {
                    _contacts = new List<VCard>();
                }
            }
            // Needed because SetState also runs from the unlocker's event, outside an
            // EventCallback that would re-render by itself.
            StateHasChanged();
        }
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Persists the whole accountant; when the page was opened without an Id, it navigates to the
    /// URL carrying the new Id so later parameter sets load by Id.
    /// </summary>
    private async Task Save()
    {
        await Client.SaveAccountant(_accountant);

        if (string.IsNullOrWhiteSpace(Id))
        {
            NavigationManager.NavigateTo($"/contacts/{_accountant.Id}");
        }
    }

    /// <summary>
    /// Stores the in-memory list encrypted, which yields the master key pair used for every grant.
    /// It then grants the accountant's own key and, when applicable, the generated key, advances
    /// the step, saves and navigates. A failure at any step jumps to the catch and skips the rest,
    /// leaving the spinner showing the message.
    /// </summary>
    private async Task Next()
    {
        await JsRunTime.InvokeVoidAsync("MyLib.ShowSpinner",
            "Uploading encrypted data to IPFS");
        try
        {
            if (_loadError != null)
            {
                throw new Exception("The address book could not be loaded, so it is not replaced: " + _loadError);
            }

            // The whole _contacts list is written, including blank or uploaded cards that were
            // never saved in the modal.
            var masterKeyPair = await Encryption.StoreAddressBook(_accountant, _contacts);

            await Encryption.GiveAccessToAddressBook(_accountant, masterKeyPair, _accountant.PublicKey);

            // The automation's key is granted access only when there are tasks and the edit step
            // is already past Automation; on a first pass through this page it is not added.
            if (_accountant.Tasks.Any() && _accountant.EditStep > AccountantEditStep.Automation)
            {
                var publicKey = await Client.GeneratePublicKey(_accountant);
                await Encryption.GiveAccessToAddressBook(_accountant, masterKeyPair, publicKey);
            }
            
            // The edit step only moves forward here; an accountant already past Contacts
            // keeps its step.
            if (_accountant.EditStep == AccountantEditStep.Contacts)
            {
                _accountant.EditStep = AccountantEditStep.Automation;
            }

            // Saving after the grants and the step change persists whatever these calls and the
            // step change altered on the accountant.
            await Save();

            NavigationManager.NavigateTo($"/automation/{_accountant.Id}");
            
            await JsRunTime.InvokeVoidAsync("MyLib.CloseAllModals");
        }
        catch (Exception e)
        {
            await JsRunTime.InvokeVoidAsync("MyLib.HideSpinner", e.Message, false);
        }
    }

    /// <summary>
    /// Each selected file is read as one vCard, sanitized and appended to the end of the list.
    /// GetMultipleFiles throws when more than 1000 files are chosen. An exception stops the loop,
    /// and cards already appended stay in the list.
    /// </summary>
    private async Task Upload(InputFileChangeEventArgs inputFileChangeEventArgs)
    {
        try
        {
            var files = inputFileChangeEventArgs.GetMultipleFiles(1000);
            foreach (var file in files)
            {
                //limit to 512kb, for security
                // The stream refuses a file over 512000 bytes before the buffer is made, so a
                // larger file fails here and the catch below reports it; the buffer is sized from
                // the reported file size, and the loop keeps reading because one ReadAsync may
                // return fewer bytes than asked.
                await using var stream = file.OpenReadStream(512000);
                var buffer = new byte[file.Size];
                var read = 0;
                while (read < buffer.Length)
                {
                    var count = await stream.ReadAsync(buffer.AsMemory(read));
                    if (count == 0)
                    {
                        break;
                    }
                    read += count;
                }

                // Only the bytes actually read are decoded; Encoding.Default is UTF-8 on .NET Core
                // and later.
                var vCard = Deserializer.GetVCard(System.Text.Encoding.Default.GetString(buffer, 0, read));
                vCard.Sanitize();
            
                _contacts.Add(vCard);

            }

            return;
        }catch (Exception e)
        {
            // The error is logged to the console and shown to the user, and the list keeps what
            // was added before it.
            Console.WriteLine(e);
            await JsRunTime.InvokeVoidAsync("MyLib.ShowMessage",
                e.Message);
        }
    }

    /// <summary>
    /// Copies the edited vCard out of the self-contact editor and serializes it into the
    /// accountant. It saves at once and switches to address book mode. The edit step is left for
    /// Next to advance.
    /// </summary>
    private async Task SaveContactInfo()
    {
        _contactInfo = _orgEditor.Contact;
        _accountant.ContactInfo = VCardSerializer.Serialize(_contactInfo);

        await Save();

        _mode = ContactEditMode.AddressBook;
    }

    /// <summary>
    /// The blank card joins the list before any editing, so UpdateContact can find it by index, and
    /// the modal's editor binds to it on the next render.
    /// </summary>
    private void AddNewContact()
    {
        _contact = new VCard();
        _contact.AsNew();
        _contacts.Add(_contact);
    }

    /// <summary>
    /// Replaces the contact in place so the list keeps its order: with [A, B, C] and B open, index
    /// is 1, B is removed and the edited card is inserted at 1, giving [A, B', C]. Changes stay in
    /// memory until Next stores them.
    /// </summary>
    private async Task UpdateContact()
    {
        var index = _contacts.IndexOf(_contact);
        _contacts.RemoveAt(index);

        _contact = _contactEditor.Contact;
        _contacts.Insert(index, _contactEditor.Contact);
        await JsRunTime.InvokeVoidAsync("MyLib.CloseAllModals");
    }
    
    /// <summary>
    /// Removes the open contact from the in-memory list only; the stored book changes only when
    /// Next runs.
    /// </summary>
    private async Task DeleteContact()
    {
        var index = _contacts.IndexOf(_contact);
        _contacts.RemoveAt(index);
        _contact = null;
        await JsRunTime.InvokeVoidAsync("MyLib.CloseAllModals");
    }

    /// <summary>
    /// Runs SetState whenever the unlocker raises its lock event; SetState reads _unlocked itself
    /// to decide whether to load.
    /// </summary>
    private async Task LockUpdate(bool lockState)
    {
        await SetState();
    }
    #endregion
}
