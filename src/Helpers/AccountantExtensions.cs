/*
 * Helpers on Accountant: ownership is a plain equality test of User against the authenticated
 * user's id, and contact info is parsed as a vCard only when it holds non-blank text.
 */
using Welrodex.Ada.App.Model;
using Welrodex.Lib.Helpers;
using VCards;

namespace Welrodex.Ada.Client.Lib.Helpers; 

internal static class AccountantExtensions
{
    public static bool IsMine(this Accountant accountant, AuthenticationResult authenticationResult)
    {
        return accountant.User == authenticationResult.UserId;
    }

    public static VCard? GetContactInfoVCard(this Accountant accountant)
    {
        if (!string.IsNullOrWhiteSpace(accountant.ContactInfo))
            return Deserializer.GetVCard(accountant.ContactInfo);
        return null;
    }
}
