namespace Welrodex.Ada.App.Model;

/// <summary>
/// A step Ada takes with every incoming invoice.
/// </summary>
public abstract class AccountingTaskBase
{
    public abstract string GetSummary();
}

public enum SendEmailTaskType
{
    Buyer,
    Seller,
    Custom
}

public class SendEmailAccountingTask : AccountingTaskBase
{
    public SendEmailTaskType Type { get; set; }

    /// <summary>
    /// The address used when Type is Custom.
    /// </summary>
    public string? Email { get; set; }

    public override string GetSummary() => Type switch
    {
        SendEmailTaskType.Custom => $"Send invoice by e-mail to {Email}",
        _ => $"Send invoice by e-mail to the {Type.ToString().ToLower()}"
    };
}
