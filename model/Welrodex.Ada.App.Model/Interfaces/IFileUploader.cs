namespace Welrodex.Ada.App.Model.Interfaces;

public interface IFileUploader
{
    /// <summary>
    /// Stores the content and answers its address (an IPFS content identifier).
    /// </summary>
    Task<string?> UploadFile(string fileName, string content);
}
