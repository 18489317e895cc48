/*
 * Copies text to the browser clipboard by calling the navigator.clipboard.writeText JavaScript
 * function through JS interop.
 */
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace Welrodex.Ada.Client.Lib.Helpers;

public class ClipboardService : IClipboardService
{
    private readonly IJSRuntime _jsInterop;

    public ClipboardService(IJSRuntime jsInterop) => _jsInterop = jsInterop;

    public async Task CopyToClipboard(string text) 
        => await _jsInterop.InvokeVoidAsync("navigator.clipboard.writeText", text);
}
