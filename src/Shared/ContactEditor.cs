/*
 * Renders an editable form for one vCard contact as a Blazor component, building the markup by
 * hand in BuildRenderTree rather than from a template. OnParametersSet replaces the incoming
 * Contact with a reparsed, sanitized VCard and copies its wallet and bank entries into two lists.
 * The form binds inputs to the name, organization, preferred e-mail and phone, address and several
 * X-ADA extensions of that vCard. Bank and wallet edits change a list item and then write the
 * whole list back, so the lists and the vCard stay in step. Small helpers each render one label,
 * heading, option, input row or button inside their own render-tree region.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Welrodex.Ada.App.Model.Helpers;
using VCards;
using VCards.Serializer;
using VCards.Types;
using Deserializer = VCards.Deserializer;

namespace Welrodex.Ada.Client.Lib.Shared;

/// <summary>
/// Contact must be set before the first render, because BuildRenderTree calls Contact.IsValid()
/// without a null check.
/// </summary>
public class ContactEditor : ComponentBase
{
    /// <summary>
    /// Attribute name added with no value to every element this component renders, including those
    /// the helpers render. Changing it here changes it on all of them at once.
    /// </summary>
    private const string ScopeAttribute = "b-mphlwe1iya";
    /// <summary>
    /// Only decides which country option carries the selected attribute. The select's own value
    /// attribute still comes from the address in BuildRenderTree.
    /// </summary>
    private const string PreselectedCountry = "Lebanon";

    /// <summary>
    /// Each entry pairs the stored value with the displayed text. The value, not the text, is what
    /// reaches address.Country, so changing a display text leaves saved data alone, while changing
    /// a value changes what is saved. Two entries share the value Congo with different texts, so
    /// either choice stores the same string.
    /// </summary>
    private static readonly (string Value, string Text)[] Countries =
    {
        Country("Afghanistan"),
        Country("Albania"),
        Country("Algeria"),
        Country("American Samoa"),
        Country("Andorra"),
        Country("Angola"),
        Country("Anguilla"),
        Country("Antartica", "Antarctica"),
        Country("Antigua and Barbuda"),
        Country("Argentina"),
        Country("Armenia"),
        Country("Aruba"),
        Country("Australia"),
        Country("Austria"),
        Country("Azerbaijan"),
        Country("Bahamas"),
        Country("Bahrain"),
        Country("Bangladesh"),
        Country("Barbados"),
        Country("Belarus"),
        Country("Belgium"),
        Country("Belize"),
        Country("Benin"),
        Country("Bermuda"),
        Country("Bhutan"),
        Country("Bolivia"),
        Country("Bosnia and Herzegowina"),
        Country("Botswana"),
        Country("Bouvet Island"),
        Country("Brazil"),
        Country("British Indian Ocean Territory"),
        Country("Brunei Darussalam"),
        Country("Bulgaria"),
        Country("Burkina Faso"),
        Country("Burundi"),
        Country("Cambodia"),
        Country("Cameroon"),
        Country("Canada"),
        Country("Cape Verde"),
        Country("Cayman Islands"),
        Country("Central African Republic"),
        Country("Chad"),
        Country("Chile"),
        Country("China"),
        Country("Christmas Island"),
        Country("Cocos Islands", "Cocos (Keeling) Islands"),
        Country("Colombia"),
        Country("Comoros"),
        Country("Congo"),
        Country("Congo", "Congo, the Democratic Republic of the"),
        Country("Cook Islands"),
        Country("Costa Rica"),
        Country("Cota D'Ivoire", "Cote d'Ivoire"),
        Country("Croatia", "Croatia (Hrvatska)"),
        Country("Cuba"),
        Country("Cyprus"),
        Country("Czech Republic"),
        Country("Denmark"),
        Country("Djibouti"),
        Country("Dominica"),
        Country("Dominican Republic"),
        Country("East Timor"),
        Country("Ecuador"),
        Country("Egypt"),
        Country("El Salvador"),
        Country("Equatorial Guinea"),
        Country("Eritrea"),
        Country("Estonia"),
        Country("Ethiopia"),
        Country("Falkland Islands", "Falkland Islands (Malvinas)"),
        Country("Faroe Islands"),
        Country("Fiji"),
        Country("Finland"),
        Country("France"),
        Country("France Metropolitan", "France, Metropolitan"),
        Country("French Guiana"),
        Country("French Polynesia"),
        Country("French Southern Territories"),
        Country("Gabon"),
        Country("Gambia"),
        Country("Georgia"),
        Country("Germany"),
        Country("Ghana"),
        Country("Gibraltar"),
        Country("Greece"),
        Country("Greenland"),
        Country("Grenada"),
        Country("Guadeloupe"),
        Country("Guam"),
        Country("Guatemala"),
        Country("Guinea"),
        Country("Guinea-Bissau"),
        Country("Guyana"),
        Country("Haiti"),
        Country("Heard and McDonald Islands", "Heard and Mc Donald Islands"),
        Country("Holy See", "Holy See (Vatican City State)"),
        Country("Honduras"),
        Country("Hong Kong"),
        Country("Hungary"),
        Country("Iceland"),
        Country("India"),
        Country("Indonesia"),
        Country("Iran", "Iran (Islamic Republic of)"),
        Country("Iraq"),
        Country("Ireland"),
        Country("Israel"),
        Country("Italy"),
        Country("Jamaica"),
        Country("Japan"),
        Country("Jordan"),
        Country("Kazakhstan"),
        Country("Kenya"),
        Country("Kiribati"),
        Country("Democratic People's Republic of Korea", "Korea, Democratic People's Republic of"),
        Country("Korea", "Korea, Republic of"),
        Country("Kuwait"),
        Country("Kyrgyzstan"),
        Country("Lao", "Lao People's Democratic Republic"),
        Country("Latvia"),
        Country("Lebanon"),
        Country("Lesotho"),
        Country("Liberia"),
        Country("Libyan Arab Jamahiriya"),
        Country("Liechtenstein"),
        Country("Lithuania"),
        Country("Luxembourg"),
        Country("Macau"),
        Country("Macedonia", "Macedonia, The Former Yugoslav Republic of"),
        Country("Madagascar"),
        Country("Malawi"),
        Country("Malaysia"),
        Country("Maldives"),
        Country("Mali"),
        Country("Malta"),
        Country("Marshall Islands"),
        Country("Martinique"),
        Country("Mauritania"),
        Country("Mauritius"),
        Country("Mayotte"),
        Country("Mexico"),
        Country("Micronesia", "Micronesia, Federated States of"),
        Country("Moldova", "Moldova, Republic of"),
        Country("Monaco"),
        Country("Mongolia"),
        Country("Montserrat"),
        Country("Morocco"),
        Country("Mozambique"),
        Country("Myanmar"),
        Country("Namibia"),
        Country("Nauru"),
        Country("Nepal"),
        Country("Netherlands"),
        Country("Netherlands Antilles"),
        Country("New Caledonia"),
        Country("New Zealand"),
        Country("Nicaragua"),
        Country("Niger"),
        Country("Nigeria"),
        Country("Niue"),
        Country("Norfolk Island"),
        Country("Northern Mariana Islands"),
        Country("Norway"),
        Country("Oman"),
        Country("Pakistan"),
        Country("Palau"),
        Country("Panama"),
        Country("Papua New Guinea"),
        Country("Paraguay"),
        Country("Peru"),
        Country("Philippines"),
        Country("Pitcairn"),
        Country("Poland"),
        Country("Portugal"),
        Country("Puerto Rico"),
        Country("Qatar"),
        Country("Reunion"),
        Country("Romania"),
        Country("Russia", "Russian Federation"),
        Country("Rwanda"),
        Country("Saint Kitts and Nevis"),
        Country("Saint LUCIA"),
        Country("Saint Vincent", "Saint Vincent and the Grenadines"),
        Country("Samoa"),
        Country("San Marino"),
        Country("Sao Tome and Principe"),
        Country("Saudi Arabia"),
        Country("Senegal"),
        Country("Seychelles"),
        Country("Sierra", "Sierra Leone"),
        Country("Singapore"),
        Country("Slovakia", "Slovakia (Slovak Republic)"),
        Country("Slovenia"),
        Country("Solomon Islands"),
        Country("Somalia"),
        Country("South Africa"),
        Country("South Georgia", "South Georgia and the South Sandwich Islands"),
        Country("Span", "Spain"),
        Country("SriLanka", "Sri Lanka"),
        Country("St. Helena"),
        Country("St. Pierre and Miguelon", "St. Pierre and Miquelon"),
        Country("Sudan"),
        Country("Suriname"),
        Country("Svalbard", "Svalbard and Jan Mayen Islands"),
        Country("Swaziland"),
        Country("Sweden"),
        Country("Switzerland"),
        Country("Syria", "Syrian Arab Republic"),
        Country("Taiwan", "Taiwan, Province of China"),
        Country("Tajikistan"),
        Country("Tanzania", "Tanzania, United Republic of"),
        Country("Thailand"),
        Country("Togo"),
        Country("Tokelau"),
        Country("Tonga"),
        Country("Trinidad and Tobago"),
        Country("Tunisia"),
        Country("Turkey"),
        Country("Turkmenistan"),
        Country("Turks and Caicos", "Turks and Caicos Islands"),
        Country("Tuvalu"),
        Country("Uganda"),
        Country("Ukraine"),
        Country("United Arab Emirates"),
        Country("United Kingdom"),
        Country("United States"),
        Country("United States Minor Outlying Islands"),
        Country("Uruguay"),
        Country("Uzbekistan"),
        Country("Vanuatu"),
        Country("Venezuela"),
        Country("Vietnam", "Viet Nam"),
        Country("Virgin Islands (British)"),
        Country("Virgin Islands (U.S)", "Virgin Islands (U.S.)"),
        Country("Wallis and Futana Islands", "Wallis and Futuna Islands"),
        Country("Western Sahara"),
        Country("Yemen"),
        Country("Serbia"),
        Country("Zambia"),
        Country("Zimbabwe"),
    };

    /// <summary>
    /// Working lists of the vCard's wallet and bank entries, filled in OnParametersSet. The render
    /// loops read them, and the update methods change them and write them back to Contact.
    /// </summary>
    private List<WalletInformation> _walletData = new List<WalletInformation>();
    private List<BankInformation> _bankData = new List<BankInformation>();
    
    /// <summary>
    /// Replaced in OnParametersSet, so after the first parameter set this holds the reparsed vCard,
    /// not the object the parent passed.
    /// </summary>
    [Parameter]
    public VCard Contact { get; set; }

    /// <summary>
    /// Backed by the X-ADA-VAT-REQUIRED extension instead of a field, so the state travels with the
    /// vCard. Reads true only when the extension parses as boolean true; a missing value or text
    /// such as "yes" gives false.
    /// </summary>
    public bool HasVat
    {
        get
        {
            var success = bool.TryParse(Contact.GetExtension("X-ADA-VAT-REQUIRED"), out var value);
            return success && value;
        }
        set
        {
            Contact.SetExtension("X-ADA-VAT-REQUIRED", value);
        }
    }
    
    /// <summary>
    /// Plain pass-through to the X-ADA-VAT-NR extension, with no parsing or checks.
    /// </summary>
    public string VatNr
    {
        get
        {
            return Contact.GetExtension("X-ADA-VAT-NR");
        }
        set
        {
            Contact.SetExtension("X-ADA-VAT-NR", value);
        }
    }
    
    /// <summary>
    /// Plain pass-through to the X-ADA-ORG-REG-NR extension, with no parsing or checks.
    /// </summary>
    public string OrgNr
    {
        get
        {
            return Contact.GetExtension("X-ADA-ORG-REG-NR");
        }
        set
        {
            Contact.SetExtension("X-ADA-ORG-REG-NR", value);
        }
    }
    
    /// <summary>
    /// Parses the X-ADA-VAT-PERCENTAGE extension as a whole number: "21" gives 21, while "21.5",
    /// other text or a missing value gives null, which leaves the number input empty.
    /// </summary>
    public int? VatPercentage
    {
        get
        {
            var success = int.TryParse(Contact.GetExtension("X-ADA-VAT-PERCENTAGE"), out var value);
            return !success ? default(int?) : value;
        }
        set
        {
            Contact.SetExtension("X-ADA-VAT-PERCENTAGE", value);
        }
    }

    /// <summary>
    /// Rebuilds the whole form on every render. Each top-level call gets a fixed sequence number so
    /// the diff can match frames between renders. Loops reuse the same numbers on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An invalid contact renders nothing at all, not even the outer row.
        if (!Contact.IsValid())
        {
            return;
        }

        // The e-mail and phone with the lowest Preference are the ones edited. OrderBy is stable,
        // so on a tie the first listed wins. First throws if either list is empty.
        var email = Contact.Emails.OrderBy(x => x.Preference).First();
        var telephone = Contact.Telephones.OrderBy(x => x.Preference).First();
        var address = Contact.GetAddress();

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        // Adds the scope attribute with no value.
        builder.AddAttribute(2, ScopeAttribute);

        AddLabel(builder, 3, "Kind");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "col col-8");
        builder.AddAttribute(6, ScopeAttribute);
        // The two options have no value attribute, so the browser reports their text, and the
        // binder parses that text into a Kind. The option texts therefore have to match Kind
        // member names.
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "value", BindConverter.FormatValue<Kind>(Contact.Kind));
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder<Kind>(this, value => Contact.Kind = value, Contact.Kind));
        // Marks value as updated by the onchange binder, so the renderer keeps its copy in step
        // with what the browser already shows and does not overwrite the user's choice on the next
        // diff.
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(10, ScopeAttribute);
        AddOption(builder, 11, "Individual");
        AddOption(builder, 12, "Organization");
        builder.CloseElement();
        builder.CloseElement();

        AddInputRow(builder, 13, "Person name", "text", Contact.FormattedName, value => Contact.FormattedName = value);
        AddInputRow(builder, 14, "Organisation", "text", Contact.Organization, value => Contact.Organization = value);
        // These setters write into the e-mail and telephone objects picked above, not into a fresh
        // Contact lookup.
        AddInputRow(builder, 15, "E-mail", "email", email.EmailAddress, value => email.EmailAddress = value);
        AddInputRow(builder, 16, "Phone", "tel", telephone.Number, value => telephone.Number = value);

        AddHeading(builder, 17, "col col-12", "Legal/tax");
        AddInputRow(builder, 18, "Organization reg id", "text", OrgNr, value => OrgNr = value);

        AddLabel(builder, 19, "Has VAT");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col col-8");
        builder.AddAttribute(22, ScopeAttribute);
        // StateChanged forces a re-render, so the VAT rows below appear or disappear as soon as
        // the box is toggled. IsCheckedChanged stores the new state in the vCard extension.
        builder.OpenComponent<Welrodex.Lib.Shared.Checkbox>(23);
        builder.AddAttribute(24, "StateChanged", EventCallback.Factory.Create(this, () => StateHasChanged()));
        builder.AddAttribute(25, "IsChecked", HasVat);
        builder.AddAttribute(26, "IsCheckedChanged", EventCallback.Factory.Create<bool>(this, value => HasVat = value));
        builder.CloseComponent();
        builder.CloseElement();

        // The VAT number and percentage rows exist only while HasVat reads true. Their values stay
        // in the extensions when hidden.
        if (HasVat)
        {
            AddInputRow(builder, 27, "VAT reg nr", "text", VatNr, value => VatNr = value);

            AddLabel(builder, 28, "VAT percentage");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "col col-8");
            builder.AddAttribute(31, ScopeAttribute);
            builder.OpenElement(32, "input");
            builder.AddAttribute(33, "type", "number");
            // Invariant culture on both formatting and parsing keeps the number text the same
            // whatever culture the app runs under.
            builder.AddAttribute(34, "value", BindConverter.FormatValue(VatPercentage, CultureInfo.InvariantCulture));
            builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => VatPercentage = value, VatPercentage, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(36, ScopeAttribute);
            builder.CloseElement();
            builder.CloseElement();
        }

        AddHeading(builder, 37, "col col-4", "Bank details");
        AddButton(builder, 38, "col col-8 right", "Add bank", AddNewBank);

        // Each bank gets two rows and a remove button under the same sequence numbers 39 to 41.
        // Each lambda captures that pass's bankInfo, so an edit goes to the right entry.
        foreach (var bankInfo in _bankData)
        {
            AddChangeRow(builder, 39, "Bank name", bankInfo.Bank, value => UpdateBankName(bankInfo, value));
            AddChangeRow(builder, 40, "Account number", bankInfo.AccountNr, value => UpdateBankNr(bankInfo, value));
            AddButton(builder, 41, "col col-12 right", "Remove bank", () => RemoveBank(bankInfo));
        }

        AddHeading(builder, 42, "col col-12", "Blockchain addresses");

        // Wallet rows only edit entries already read from the vCard. This form offers no way to
        // add a wallet.
        foreach (var wallet in _walletData)
        {
            // The comma-separated text is stored as typed in Contracts, with no splitting here.
            AddChangeRow(builder, 43, $"{wallet.Kind} wallets (comma separated)", wallet.Contracts, value => UpdateWallet(wallet, value));
        }

        AddHeading(builder, 44, "col col-12", "Address");
        // Edits go into the address object returned by GetAddress above, captured by each lambda.
        AddInputRow(builder, 45, "Street", "text", address.Street, value => address.Street = value);
        AddInputRow(builder, 46, "City", "text", address.Locality, value => address.Locality = value);
        AddInputRow(builder, 47, "Region", "text", address.Region, value => address.Region = value);
        AddInputRow(builder, 48, "Postal code", "text", address.PostalCode, value => address.PostalCode = value);

        AddLabel(builder, 49, "Country");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "col col-8");
        builder.AddAttribute(52, ScopeAttribute);
        builder.OpenElement(53, "select");
        builder.AddAttribute(54, "value", BindConverter.FormatValue(address.Country));
        builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, value => address.Country = value, address.Country));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(56, ScopeAttribute);
        // Every country is rendered as an option. Only the one whose value equals
        // PreselectedCountry gets selected set to true.
        foreach (var (countryValue, countryText) in Countries)
        {
            AddOption(builder, 57, countryText, countryValue, countryValue == PreselectedCountry);
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs whenever the parent supplies parameters. The incoming vCard is serialized and parsed
    /// back, and the parsed object replaces Contact, so later edits act on that result. Sanitize
    /// runs before the lists are read. Both lists are rebuilt from the vCard every time, so earlier
    /// list state is not kept. When Contact is null, both lists keep their previous contents.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        if (Contact != null)
        {
            Contact = Deserializer.GetVCard(VCardSerializer.Serialize(Contact));
            Contact.Sanitize();
            _walletData = Contact.GetWalletData().ToList();
            _bankData = Contact.GetBankData().ToList();
        }
    }

    /// <summary>
    /// Changes the shared list item, then passes the full list to SetWalletData so the vCard
    /// matches the list.
    /// </summary>
    private void UpdateWallet(WalletInformation wallet, string contracts)
    {
        wallet.Contracts = contracts;
        Contact?.SetWalletData(_walletData);
    }

    /// <summary>
    /// The new entry starts empty. It appears because the button's EventCallback re-renders this
    /// component after the handler runs.
    /// </summary>
    private void AddNewBank()
    {
        _bankData.Add(new BankInformation());
        Contact?.SetBankData(_bankData);
    }
    
    /// <summary>
    /// Changes the entry in place, then writes the full bank list back through SetBankData.
    /// </summary>
    private void UpdateBankName(BankInformation bankInfo, string name)
    {
        bankInfo.Bank = name;
        Contact?.SetBankData(_bankData);
    }
    
    /// <summary>
    /// Same pattern as UpdateBankName, for the account number.
    /// </summary>
    private void UpdateBankNr(BankInformation bankInfo, string accountNr)
    {
        bankInfo.AccountNr = accountNr;
        Contact?.SetBankData(_bankData);
    }

    /// <summary>
    /// List.Remove drops the first entry equal to bankInfo. The shortened list is then written
    /// back, and its row disappears on the re-render after the click.
    /// </summary>
    private void RemoveBank(BankInformation bankInfo)
    {
        _bankData.Remove(bankInfo);
        Contact?.SetBankData(_bankData);
    }

    /// <summary>
    /// Fills Text from Value when no text is given. For example, Country("Chad") gives ("Chad",
    /// "Chad"), while Country("Russia", "Russian Federation") keeps both strings as given.
    /// </summary>
    private static (string Value, string Text) Country(string value, string text = null)
    {
        return (value, text ?? value);
    }

    /// <summary>
    /// Each helper opens a region, so its own sequence numbers restart at 0 and cannot clash with
    /// the caller's numbers.
    /// </summary>
    private static void AddLabel(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col col-4");
        builder.AddAttribute(2, ScopeAttribute);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddHeading(RenderTreeBuilder builder, int sequence, string cssClass, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, ScopeAttribute);
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Without a value attribute, the browser uses the option text as the value. A false selected
    /// attribute is left out by Blazor, so only a selected option carries it.
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, int sequence, string text, string value = null, bool selected = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "option");
        if (value != null)
        {
            builder.AddAttribute(1, "value", value);
        }
        builder.AddAttribute(2, "selected", selected);
        builder.AddAttribute(3, ScopeAttribute);
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Two-way text binding. CreateBinder turns the change event into a string and hands it to
    /// setter, and SetUpdatesAttributeName keeps the rendered value in step with the browser.
    /// </summary>
    private void AddInputRow(RenderTreeBuilder builder, int sequence, string label, string type, string value, Action<string> setter)
    {
        builder.OpenRegion(sequence);
        // Nested helper calls use sequence 0 inside this region. AddLabel opens its own region, so
        // its numbers stay separate.
        AddLabel(builder, 0, label);
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "col col-8");
        builder.AddAttribute(3, ScopeAttribute);
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", type);
        builder.AddAttribute(6, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(8, ScopeAttribute);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Unlike AddInputRow, this writes value as plain text and handles the raw change event. It
    /// passes e.Value as a string, or null when absent, to onChange, and marks no attribute as
    /// updated by the handler.
    /// </summary>
    private void AddChangeRow(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> onChange)
    {
        builder.OpenRegion(sequence);
        AddLabel(builder, 0, label);
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "col col-8");
        builder.AddAttribute(3, ScopeAttribute);
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "text");
        builder.AddAttribute(6, "value", value);
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => onChange(e.Value?.ToString())));
        builder.AddAttribute(8, ScopeAttribute);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// onClick is wrapped in an EventCallback owned by this component, so Blazor re-renders it
    /// after each click without an explicit StateHasChanged.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, string text, Action onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenElement(3, "button");
        // Every button gets the same two classes. Only the wrapping div's class varies, through
        // cssClass.
        builder.AddAttribute(4, "class", "btnSmall btnSecondary");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(6, ScopeAttribute);
        builder.AddContent(7, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
