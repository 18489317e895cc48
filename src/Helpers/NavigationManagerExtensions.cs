/*
 * Maps an accountant to the page it should open. An active accountant goes to its own page;
 * otherwise its current setup step picks the page. NavigateTo goes to that URL.
 */
using System;
using Welrodex.Ada.App.Model;
using Microsoft.AspNetCore.Components;

#nullable enable

namespace Welrodex.Ada.Client.Lib.Helpers
{
    static class NavigationManagerExtensions
    {
        public static void NavigateTo(this NavigationManager navigationManager, Accountant accountant)
            => navigationManager.NavigateTo(navigationManager.GetUrl(accountant));
        
        public static string GetUrl(this NavigationManager navigationManager, Accountant accountant)
        {
            if(accountant.IsActive) return $"/accountant/{accountant.Id}";
            // An inactive accountant with id a1 at KeyConfig gives /keyconfig/a1; any EditStep
            // outside the five listed throws ArgumentOutOfRangeException.
            return accountant.EditStep switch
            {
                AccountantEditStep.Details => $"/setup/{accountant.Id}",
                AccountantEditStep.KeyConfig => $"/keyconfig/{accountant.Id}",
                AccountantEditStep.Contacts => $"/contacts/{accountant.Id}",
                AccountantEditStep.Review => $"/review/{accountant.Id}",
                AccountantEditStep.Automation => $"/automation/{accountant.Id}",
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
