// Stand-in for the outside Welrodex.Lib library (no registry serves it): a server's answer to an upload.
namespace Welrodex.Lib.Data;

public class FileUploadResult
{
    public string? cid { get; set; }
    public string? message { get; set; }
}
