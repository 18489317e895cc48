/*
 * Wraps the accountant and invoice web endpoints and mirrors accountants into browser local
 * storage, so the app keeps working when the server cannot be reached. Each accountant is stored
 * under a key of the form accountant_{id}, and a separate "accountants" entry holds the list of
 * stored ids; the private helpers keep both in step, and the readers only look up items whose id
 * is in that list. Public calls try the server first and call SetOnline on success. On a fetch
 * failure or a missing access token they call SetOffline and fall back to the stored copies. Saves
 * always write locally and deletes always remove locally, whatever the server answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Blazored.LocalStorage;
using Welrodex.Ada.App.Model;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Extensions.Configuration;
using Welrodex.Lib.Helpers;

namespace Welrodex.Ada.Client.Lib.Helpers;

public class AccountServiceClient : ServiceClientBase
{
    /// <summary>
    /// The same instance is handed to the base class; this field serves the local copies of
    /// accountants.
    /// </summary>
    private readonly ILocalStorageService _localStorage;

    public AccountServiceClient(IHttpClientFactory httpClientFactory, IConfiguration configuration,
        ILocalStorageService localStorage) : base(httpClientFactory, configuration, localStorage, "WebAPI",
        "ServiceEndpoint")
    {
        _localStorage = localStorage;
    }

    /// <summary>
    ///     Saves Accountant
    /// </summary>
    public async Task<bool> SaveAccountant(Accountant accountant)
    {
        try
        {
            var success = await Post("Accountant/Upsert", accountant,
                new JsonSerializerOptions().ConfigureAdaDtoInheritance());
            SetOnline();
            return success;
        }
        catch (Exception ex) when (ex.Message.Contains("Failed to fetch") ||
                                   ex is AccessTokenNotAvailableException)
        {
            // A failed fetch or a missing token marks the client offline and reports false, but
            // the finally block below still keeps the accountant locally.
            SetOffline();
            return false;
        }
        finally
        {
            // Runs on success, on an offline failure and when any other exception propagates, so
            // the stored copy always holds the data the caller passed in.
            await SaveAccountantToLocalStorage(accountant);
        }
    }
    
    public async Task<List<Invoice>> GetInvoicesByAccountant(string id, AuthenticationResult authenticationResult)
    {
        // A null response becomes an empty list; exceptions are not caught here and reach the
        // caller.
        var invoices = (await GetJson<Invoice[]>("Invoice/List", authenticationResult,
            new JsonSerializerOptions().ConfigureAdaDtoInheritance(), ("id", id)))?.ToList() ?? new List<Invoice>();
        
        return invoices;
    }

    /// <summary>
    /// Gets Accountant by id
    /// </summary>
    /// <param name="id">Accountant's id</param>
    /// <returns>Accountant</returns>
    public async Task<Accountant?> GetAccountantById(string id)
    {
        try
        {
            var result = await GetJson<Accountant>("Accountant/GetById",
                new JsonSerializerOptions().ConfigureAdaDtoInheritance(),
                ("id", id));
            SetOnline();
            // A server hit refreshes the stored copy, while a null answer falls back to whatever
            // copy is stored instead of meaning "not found".
            if (result != null)
                await SaveAccountantToLocalStorage(result);
            else 
                return await GetAccountantFromLocalStorage(id);
            return result;
        }
        catch (JsonException ex) when (ex.Message.Contains("The input does not contain any JSON tokens") ||
                                       ex.Message.Contains("ExpectedJsonTokens"))
        {
            // An empty or non-JSON body is treated as missing data rather than as being offline,
            // so the stored copy is returned without calling SetOffline.
            return await GetAccountantFromLocalStorage(id);
        }
        catch (Exception ex) when (ex.Message.Contains("Failed to fetch") ||
                                   ex is AccessTokenNotAvailableException)
        {
            SetOffline();
            return await GetAccountantFromLocalStorage(id);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    private async Task<Accountant?> GetAccountantFromLocalStorage(string id)
    {
        // Only ids listed in the "accountants" index are looked up, so an item whose id is absent
        // from the list yields null.
        var accountantId = (await GetAccountantIdsFromLocalStorage()).FirstOrDefault(x => x == id);
        if (accountantId == null)
            return null;

        return await _localStorage.GetItemAsync<Accountant>($"accountant_{accountantId}");
    }

    /// <summary>
    /// Gets accountants of the authenticated user
    /// </summary>
    /// <param name="authenticationResult">Authentication of the user</param>
    /// <returns>Array of accountants</returns>
    public async Task<Accountant[]> GetList(AuthenticationResult authenticationResult)
    {
        try
        {
            var accountants = (await GetJson<Accountant[]>("Accountant/List", authenticationResult, 
                new JsonSerializerOptions().ConfigureAdaDtoInheritance()))?.ToList() ?? new List<Accountant>();
            SetOnline();
            var accountantsFromStorage = await GetAccountantsFromStorage();
            foreach (var storedAccountant in accountantsFromStorage)
            {
                // A stored accountant that the server also returned is dropped from storage, since
                // the server copy wins; one the server lacks is appended. Example: server A,B and
                // storage B,C give A,B,C, and only C stays stored.
                if (accountants.Any(x => x.Id == storedAccountant.Id))
                {
                    await RemoveFromStorage(storedAccountant.Id);
                }
                else
                {
                    accountants.Add(storedAccountant);
                }
            }
            return accountants.ToArray();
        }
        catch (Exception ex) when (ex.Message.Contains("Failed to fetch") ||
                                   ex is AccessTokenNotAvailableException)
        {
            SetOffline();
            // Offline, only the stored accountants are returned.
            return await GetAccountantsFromStorage();
        }
    }

    private async Task<Accountant[]> GetAccountantsFromStorage()
    {
        var accountants = await GetAccountantIdsFromLocalStorage();
        var accountantList = new List<Accountant>();
        // Index entries whose item key is gone read back as null and are filtered out just below.
        foreach(var x in accountants.Select(x => $"accountant_{x}"))
            accountantList.Add(await _localStorage.GetItemAsync<Accountant>(x));
        var accountantsFromStorage = accountantList.Where(x => x != null).ToArray();
        return accountantsFromStorage;
    }

    /// <summary>
    /// Deletes accountant by id
    /// </summary>
    /// <param name="id">Accountant's id</param>
    /// <returns>True if success</returns>
    public async Task<bool> DeleteAccountant(Accountant accountant, string id)
    {
        try
        {
            // The id goes as a query value, and the accountant object is the body.
            var result = await Post("Accountant/Delete", accountant,
                new JsonSerializerOptions().ConfigureAdaDtoInheritance(), ("id", id));
            SetOnline();
            return result;
        }
        catch (Exception ex) when (ex.Message.Contains("Failed to fetch") ||
                                   ex is AccessTokenNotAvailableException)
        {
            SetOffline();
            return false;
        }
        finally
        {
            // Local removal uses accountant.Id, not the id argument, and happens whether the
            // server call succeeded, failed or threw.
            await RemoveFromStorage(accountant.Id);
        }
    }

    private async Task RemoveFromStorage(string id)
    {
        // Drops the item first, then every occurrence of the id from the index, and writes the
        // index back.
        await _localStorage.RemoveItemAsync($"accountant_{id}");

        var accountants = await GetAccountantIdsFromLocalStorage();
        accountants.RemoveAll(x => x == id);
        await _localStorage.SetItemAsync("accountants", accountants);
    }

    private async Task SaveAccountantToLocalStorage(Accountant accountant)
    {
        await _localStorage.SetItemAsync($"accountant_{accountant.Id}", accountant);

        var accountants = await GetAccountantIdsFromLocalStorage();

        // Removing before adding keeps each id once and moves a re-saved accountant to the end;
        // for example, [A,B] becomes [B,A] after saving A.
        accountants.RemoveAll(x => x == accountant.Id);
        accountants.Add(accountant.Id);

        await _localStorage.SetItemAsync("accountants", accountants);
    }

    private async Task<List<string>> GetAccountantIdsFromLocalStorage()
    {
        // A missing index reads as an empty list, so the first save starts a new one.
        return await _localStorage.GetItemAsync<List<string>>("accountants") ?? new List<string>();
    }

    /// <summary>
    /// Generates new key pair for Accountant
    /// </summary>
    /// <param name="accountant">Accountant to generate keys for</param>
    /// <returns>Public Key</returns>
    public async Task<string?> GeneratePublicKey(Accountant accountant)
    {
        // There is no offline fallback here; the result of GetString is returned as it is.
        return await GetString("Accountant/GeneratePublicKey", ("id", accountant.Id));
    }

    /// <summary>
    /// Reprocess a single Invoice
    /// </summary>
    /// <param name="invoice">Invoice to be processed</param>
    /// <returns></returns>
    public async Task Reprocess(Accountant accountant, Invoice? invoice)
    {
        // Only completion is awaited; the response text is discarded.
        await GetString("Invoice/Reprocess", ("id", invoice.Id), ("accountantId", accountant.Id));
    }
}
