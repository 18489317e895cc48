/*
 * Keeps each accountant's mnemonic in browser local storage under mnemonic_ plus the accountant
 * id. Passwords live only in an in-memory dictionary, so they are gone after the app reloads.
 */
using System.Threading.Tasks;
using Blazored.LocalStorage;
using Welrodex.Ada.App.Model;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Welrodex.Ada.Client.Lib.Helpers;

public class MnemonicServiceClient
{
    private ILocalStorageService _localStorage;
    /// <summary>
    /// Keyed by accountant id; SetPassword overwrites any earlier entry.
    /// </summary>
    private IDictionary<string, string> _passwords = new ConcurrentDictionary<string, string>();

    public MnemonicServiceClient(ILocalStorageService localStorage) => _localStorage = localStorage;

    public async Task<string> GetMnemonic(Accountant accountant) 
        => (await _localStorage.GetItemAsStringAsync($"mnemonic_{accountant.Id}"))!;

    public async Task SetMnemonic(Accountant accountant, string mnemonic)
        => await _localStorage.SetItemAsStringAsync($"mnemonic_{accountant.Id}", mnemonic);

    /// <summary>
    /// Returns an empty string when no password was set for this id.
    /// </summary>
    public async Task<string> GetPassword(Accountant accountant) 
        => _passwords.TryGetValue(accountant.Id, out var password) ? password : string.Empty;

    public async Task SetPassword(Accountant accountant, string password)
        => _passwords[accountant.Id] = password;
}
