/*
 * Copies text to the clipboard; ClipboardService implements it.
 */
using System.Threading.Tasks;

namespace Welrodex.Ada.Client.Lib.Helpers;

public interface IClipboardService
{
    Task CopyToClipboard(string text);
}
