/*
 * Saves and reads a vCard address book that is kept encrypted in uploaded blobs. StoreAddressBook
 * encrypts the serialized book under a fresh mnemonic, uploads it and returns the master key pair.
 * GiveAccessToAddressBook encrypts that key pair for a public key and records the upload as an
 * access right. GetAddressBook reverses these steps: it finds the access right for the
 * accountant's own public key, decrypts the master key with the mnemonic and password, then
 * downloads and decrypts the book.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Welrodex.Ada.App.Model;
using Welrodex.Ada.App.Model.Helpers;
using Welrodex.Ada.App.Model.Interfaces;
using Flurl.Http;
using System.Linq;
using System.Text.Json;
using Welrodex.Cryptography;
using VCards;
using VCards.Serializer;

namespace Welrodex.Ada.Client.Lib.Helpers;

public class EncryptionServiceClient
{
    private readonly IFileUploader _uploader;

    public EncryptionServiceClient(IFileUploader uploader) => _uploader = uploader;
    
    public async Task<List<VCard>> GetAddressBook(Accountant accountant, Mnemonic mnemonic, string password)
    {
        var masterKey = await GetAddressBookMasterKey(accountant, mnemonic, password);
        var blobUrl = GetBlobUrl(accountant.AddressBookUrl!);
        var blob = await blobUrl.GetStringAsync();
        var addressBook = masterKey.Decrypt(blob);
        var vCards = AddressBookHelpers.GetVCards(addressBook);
        return vCards.ToList();
    }

    public async Task<Keys> StoreAddressBook(Accountant accountant, List<VCard> addressBook)
    {
        var mnemonic = new Mnemonic();
        var masterKeyPair = mnemonic.GetKeyPair(accountant.Id);
        var rawAddressBook = VCardCollectionSerializer.Serialize(addressBook).Replace("'", "");
        var content = mnemonic.Encrypt(accountant.Id, rawAddressBook);
        var url = await _uploader.UploadFile("address_book.txt", content);
        accountant.AddressBookUrl = url;
        // Earlier access blobs hold the previous master key, which cannot open the new book, so
        // the owner must be granted access again with the returned keys.
        accountant.AddressBookAccessRights.Clear();
        return masterKeyPair;
    }

    public async Task<Keys> GetAddressBookMasterKey(Accountant accountant, Mnemonic mnemonic, string password)
    {
        // First throws InvalidOperationException when no access right carries the accountant's own
        // public key, for example right after StoreAddressBook cleared the list.
        var blobUrl = GetBlobUrl(
            accountant.AddressBookAccessRights.First(x => x.PublicKey == accountant.PublicKey).AccessKeyUrl!
        );
        var encryptedMasterKeysBlob = await blobUrl.GetStringAsync();
        var json = mnemonic.Decrypt(password, encryptedMasterKeysBlob);
        var masterKey = JsonSerializer.Deserialize<Keys>(json);
        return masterKey!;
    }

    public async Task GiveAccessToAddressBook(Accountant accountant, Keys masterKey, string publicKey)
    {
        string json = JsonSerializer.Serialize(masterKey);
        string encryptedMasterKey = Keys.Encrypt(publicKey, json);
        var url = await _uploader.UploadFile("address_book_access.txt", encryptedMasterKey);
        accountant.AddressBookAccessRights.Add(new ContentAccessRight { AccessKeyUrl = url, PublicKey = publicKey });
    }
    
    /// <summary>
    /// Builds the IPFS gateway address whose subdomain is the given content id.
    /// </summary>
    static string GetBlobUrl(string cid) => $"https://{cid}.ipfs.w3s.link";
}
