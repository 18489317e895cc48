using System.ComponentModel.DataAnnotations;
using Welrodex.Model;

namespace Welrodex.Ada.App.Model;

/// <summary>
/// One accountant: the deployed invoice contract, its keys, address book and automations.
/// </summary>
public class Accountant : AccountMetadata
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    [Required]
    public string? Name { get; set; }

    public string? Logo { get; set; }
    public string? Contract { get; set; }
    public string? User { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeployed { get; set; }
    public DateTimeOffset? DeployedAt { get; set; }
    public DateTimeOffset? ActivatedAt { get; set; }
    public AccountantEditStep EditStep { get; set; }
    public string? PublicKey { get; set; }

    /// <summary>
    /// The accountant's own vCard, as text.
    /// </summary>
    public string? ContactInfo { get; set; }

    public string? AddressBookUrl { get; set; }
    public List<ContentAccessRight> AddressBookAccessRights { get; set; } = new();
    public List<AccountingTaskBase> Tasks { get; set; } = new();
    public int? InvoiceCount { get; set; }
}

/// <summary>
/// The setup steps, in the order the flow passes them.
/// </summary>
public enum AccountantEditStep
{
    Details,
    KeyConfig,
    Contacts,
    Automation,
    Review
}

/// <summary>
/// The address book's master key, encrypted to PublicKey and stored at AccessKeyUrl.
/// </summary>
public class ContentAccessRight
{
    public string? AccessKeyUrl { get; set; }
    public string? PublicKey { get; set; }
}
