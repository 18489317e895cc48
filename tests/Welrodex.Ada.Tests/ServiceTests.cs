/*
 * Exercises the client services against fakes. The address book is encrypted, uploaded to an
 * in-memory store, shared with two keys and read back through intercepted HTTP calls. The unlocker
 * component must check a typed password against the recovery phrase kept in local storage. With no
 * signed-in user, the account client keeps accountants in local storage.
 */
using Bunit;
using Flurl.Http.Testing;
using VCards;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.App.Model.Interfaces;
using Welrodex.Ada.Client.Lib.Helpers;
using Welrodex.Ada.Client.Lib.Shared;
using Welrodex.Cryptography;

namespace Welrodex.Ada.Tests;

public class ServiceTests
{
    /// <summary>
    /// Keeps uploads in memory in place of the upload service. Each id is "cid" plus the count so
    /// far, so every upload gets a new key such as cid0 or cid1.
    /// </summary>
    private class KeptUploads : IFileUploader
    {
        public Dictionary<string, string> Files { get; } = new();

        public Task<string?> UploadFile(string fileName, string content)
        {
            var cid = "cid" + Files.Count;
            Files[cid] = content;
            return Task.FromResult<string?>(cid);
        }
    }

    [Fact]
    public async Task AddressBookIsStoredSharedAndReadBack()
    {
        var uploads = new KeptUploads();
        var encryption = new EncryptionServiceClient(uploads);
        var mnemonic = new Mnemonic();
        var accountant = new Accountant { PublicKey = mnemonic.GetPublicKey("secret") };
        var contact = new VCard { Organization = "Buyer Ltd" };

        var masterKey = await encryption.StoreAddressBook(accountant, new List<VCard> { contact });
        await encryption.GiveAccessToAddressBook(accountant, masterKey, accountant.PublicKey);
        await encryption.GiveAccessToAddressBook(accountant, masterKey, new Mnemonic().GetPublicKey("ada"));

        // The stored book is encrypted, so the plain organization name must not appear in it.
        Assert.DoesNotContain("Buyer Ltd", uploads.Files[accountant.AddressBookUrl!]);
        // There is one access right per key given access: the accountant's own key and the key
        // from a second phrase.
        Assert.Equal(2, accountant.AddressBookAccessRights.Count);
        using var http = new HttpTest();
        // Each upload is served back from its gateway address, so GetAddressBook fetches it
        // without a network.
        foreach (var (cid, content) in uploads.Files)
            http.ForCallsTo($"https://{cid}.ipfs.w3s.link").RespondWith(content);
        var book = await encryption.GetAddressBook(accountant, mnemonic, "secret");
        Assert.Equal("Buyer Ltd", Assert.Single(book).Organization);
        // A password that does not match the phrase must fail to open the book.
        await Assert.ThrowsAnyAsync<Exception>(() => encryption.GetAddressBook(accountant, mnemonic, "wrong"));
    }

    [Fact]
    public async Task UnlockerRefusesAPasswordThatDoesNotMatchThePhrase()
    {
        using var context = new AdaContext();
        var mnemonic = new Mnemonic();
        var accountant = new Accountant { PublicKey = mnemonic.GetPublicKey("right") };
        // The unlocker finds the phrase in local storage under mnemonic_ plus the accountant's id.
        context.Browser.LocalStorage[$"mnemonic_{accountant.Id}"] = string.Join(" ", mnemonic.Words);
        var unlocked = false;
        var unlocker = context.Render<AccountantUnlocker>(parameters => parameters
            .Add(x => x.Accountant, accountant)
            .Add(x => x.UnlockedChanged, value => { unlocked = value; }));

        await unlocker.WaitForElement("input[type=password]").ChangeAsync(new() { Value = "wrong" });
        await unlocker.Find("button").ClickAsync(new());

        Assert.Contains("Password does not match recovery phrase", context.Browser.Messages("MyLib.ShowMessage"));
        Assert.False(unlocked);
        await unlocker.Find("input[type=password]").ChangeAsync(new() { Value = "right" });
        await unlocker.Find("button").ClickAsync(new());
        // WaitForAssertion retries until the callback has set unlocked.
        unlocker.WaitForAssertion(() => Assert.True(unlocked));
    }

    [Fact]
    public async Task SignedOutTheAccountantsAreKeptInLocalStorage()
    {
        using var context = new AdaContext(user: null);
        var client = context.Get<AccountServiceClient>();
        var accountant = new Accountant { Name = "Offline", Tasks = { new SendEmailAccountingTask() } };

        // With no user, the save is expected to fail and the client to report offline. The
        // accountant is still kept locally, derived task type included, and DeleteAccountant
        // removes it again.
        Assert.False(await client.SaveAccountant(accountant));

        Assert.False(client.IsOnline);
        var cached = await client.GetAccountantById(accountant.Id);
        Assert.Equal("Offline", cached!.Name);
        Assert.IsType<SendEmailAccountingTask>(Assert.Single(cached.Tasks));
        Assert.Equal(accountant.Id, Assert.Single(await client.GetList(new())).Id);
        await client.DeleteAccountant(accountant, accountant.Id);
        Assert.Empty(await client.GetList(new()));
    }
}
