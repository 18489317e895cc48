using System.Text.Json;
using Microsoft.JSInterop;

namespace Welrodex.Ada.Tests;

/// <summary>
/// The browser's side of JS interop for tests: local and session storage kept in memory, MyLib
/// calls recorded and answered by the test. Like a browser, it answers after the current render.
/// </summary>
public class BrowserJsRuntime : IJSRuntime
{
    public Dictionary<string, string> LocalStorage { get; } = new();
    public Dictionary<string, string> SessionStorage { get; } = new();
    public List<(string Identifier, object?[] Args)> Calls { get; } = new();

    /// <summary>
    /// Answers by identifier, as JSON.
    /// </summary>
    public Dictionary<string, Func<object?[], string>> Answers { get; } = new();

    /// <summary>
    /// The arguments of each call to the identifier, in order.
    /// </summary>
    public List<object?[]> CallsTo(string identifier)
    {
        lock (Calls)
            return Calls.Where(x => x.Identifier == identifier).Select(x => x.Args).ToList();
    }

    public IEnumerable<string> Messages(string identifier) => CallsTo(identifier).Select(x => x[0]?.ToString() ?? string.Empty);

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
        InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    public async ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        args ??= Array.Empty<object?>();
        lock (Calls)
            Calls.Add((identifier, args));
        var storage = identifier.StartsWith("sessionStorage.") ? SessionStorage : LocalStorage;
        object? result = identifier.Split('.').Last() switch
        {
            "getItem" => storage.GetValueOrDefault((string)args[0]!),
            "setItem" => storage[(string)args[0]!] = (string)args[1]!,
            "removeItem" => storage.Remove((string)args[0]!),
            "hasOwnProperty" => storage.ContainsKey((string)args[0]!),
            _ => Answers.TryGetValue(identifier, out var answer) ? JsonSerializer.Deserialize<TValue>(answer(args)) : default(TValue)
        };
        await Task.Yield();
        return result is TValue value ? value : default!;
    }
}
