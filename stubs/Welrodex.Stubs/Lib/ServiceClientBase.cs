// Stand-in for the outside Welrodex.Lib library (no registry serves it): calls to a server through a named HttpClient.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;

namespace Welrodex.Lib.Helpers;

public abstract class ServiceClientBase
{
    private const long MaxUploadSize = 5 * 1024 * 1024;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string _clientName;
    private readonly string _endpoint;

    /// <summary>
    /// False after a call found the server unreachable, true again after one that reached it.
    /// </summary>
    public bool IsOnline { get; private set; } = true;

    protected ServiceClientBase(IHttpClientFactory httpClientFactory, IConfiguration configuration,
        ILocalStorageService localStorage, string clientName, string endpointSettingKey)
    {
        _httpClientFactory = httpClientFactory;
        _clientName = clientName;
        _endpoint = configuration[endpointSettingKey] ?? throw new InvalidOperationException($"Setting {endpointSettingKey} is missing");
    }

    public void SetOnline() => IsOnline = true;

    public void SetOffline() => IsOnline = false;

    public Task<T?> GetJson<T>(string path, AuthenticationResult authenticationResult, JsonSerializerOptions options,
        params (string Name, string? Value)[] query) => GetJson<T>(path, options, query);

    public async Task<T?> GetJson<T>(string path, JsonSerializerOptions options, params (string Name, string? Value)[] query)
    {
        using var response = await Client.GetAsync(Url(path, query));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(options);
    }

    public async Task<string?> GetString(string path, params (string Name, string? Value)[] query)
    {
        using var response = await Client.GetAsync(Url(path, query));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<bool> Post(string path, object body, JsonSerializerOptions options, params (string Name, string? Value)[] query)
    {
        using var response = await Client.PostAsync(Url(path, query), JsonContent.Create(body, body.GetType(), options: options));
        return response.IsSuccessStatusCode;
    }

    public async Task<string?> PostString(string path, string? body, params (string Name, string? Value)[] query)
    {
        using var response = await Client.PostAsync(Url(path, query), new StringContent(body ?? string.Empty));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<T> UploadFile<T>(string path, string content, string fileName, params (string Name, string? Value)[] query)
    {
        using var form = new MultipartFormDataContent { { new StringContent(content), "file", fileName } };
        return await Upload<T>(path, form, null, query);
    }

    /// <summary>
    /// Uploads the first file the user picked.
    /// </summary>
    public async Task<T> UploadFile<T>(string path, InputFileChangeEventArgs args, JsonSerializerOptions? options,
        params (string Name, string? Value)[] query)
    {
        var file = args.File;
        var fileContent = new StreamContent(file.OpenReadStream(MaxUploadSize));
        if (!string.IsNullOrEmpty(file.ContentType))
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
        using var form = new MultipartFormDataContent { { fileContent, "file", file.Name } };
        return await Upload<T>(path, form, options, query);
    }

    private async Task<T> Upload<T>(string path, HttpContent form, JsonSerializerOptions? options, (string Name, string? Value)[] query)
    {
        using var response = await Client.PostAsync(Url(path, query), form);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>(options))!;
    }

    private HttpClient Client => _httpClientFactory.CreateClient(_clientName);

    private string Url(string path, (string Name, string? Value)[] query)
    {
        var url = _endpoint.TrimEnd('/') + "/" + path;
        if (query.Length == 0)
            return url;
        return url + "?" + string.Join("&", query.Select(q => $"{Uri.EscapeDataString(q.Name)}={Uri.EscapeDataString(q.Value ?? string.Empty)}"));
    }
}
