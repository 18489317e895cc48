// Stands in for the compiler service (https://compiler.example): /solCompile compiles Solidity with npm's solc 0.8.20,
// /compile compiles AssemblyScript (sent as "rustCode") to wasm with npm's assemblyscript. Both run node on
// compiler/compile.js (run `npm install` in compiler/ once).
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welrodex.Stubs.Servers;

public record SolCompileRequest(string? solidityStr, JsonElement optimizationOn, string? version);

public record AscCompileRequest(string? rustCode);

public class NodeCompiler(IWebHostEnvironment environment)
{
    public const string SolcVersion = "0.8.20";

    /// <summary>compiler/ in the content root, the project folder both under `dotnet run` and in a test host.</summary>
    public string Folder { get; } = Path.Combine(environment.ContentRootPath, "compiler");

    /// <summary>Runs `node compile.js {kind}` with the request as JSON on stdin: its stdout, or an error message.</summary>
    public async Task<(string? Output, string? Error)> Run(string kind, object request)
    {
        if (!Directory.Exists(Path.Combine(Folder, "node_modules")))
            return (null, $"The compiler is not installed: run `npm install` in {Folder}");
        var start = new ProcessStartInfo("node", ["compile.js", kind])
        {
            WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        try
        {
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(request));
            process.StandardInput.Close();
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            await process.WaitForExitAsync(timeout.Token);
            return process.ExitCode == 0 ? (await output, null) : (null, (await error).Trim());
        }
        catch (Exception e) when (e is Win32Exception or OperationCanceledException)
        {
            return (null, "The compiler failed: " + e.Message);
        }
    }
}

public static class Compiler
{
    public static void MapCompiler(this IEndpointRouteBuilder app)
    {
        // Answers {"data": <solc's standard JSON output as is>, "error": null} or {"data": null, "error": "..."}.
        app.MapPost("/solCompile", async (SolCompileRequest request, NodeCompiler compiler) =>
        {
            if (string.IsNullOrWhiteSpace(request.solidityStr))
                return Answer(null, "solidityStr is empty");
            if (request.version is { Length: > 0 } version && version != NodeCompiler.SolcVersion)
                return Answer(null, $"Only solc {NodeCompiler.SolcVersion} is available here, not {version}");
            var optimizationOn = request.optimizationOn;
            var optimize = optimizationOn.ValueKind == JsonValueKind.True
                || optimizationOn.ValueKind == JsonValueKind.Number && optimizationOn.GetDouble() != 0;
            var (output, error) = await compiler.Run("solidity", new { source = request.solidityStr, optimize });
            return Answer(output == null ? null : JsonNode.Parse(output), error);
        }).RequireHost("compiler.example");

        // Answers {"data": "<base64 wasm>", "error": null} or {"data": null, "error": "<asc's messages>"}.
        app.MapPost("/compile", async (AscCompileRequest request, NodeCompiler compiler) =>
        {
            if (string.IsNullOrWhiteSpace(request.rustCode))
                return Answer(null, "rustCode is empty");
            var (output, error) = await compiler.Run("assemblyscript", new { source = request.rustCode });
            var result = output == null ? null : JsonNode.Parse(output);
            return Answer(result?["wasm"]?.GetValue<string>(), error ?? result?["error"]?.GetValue<string>());
        }).RequireHost("compiler.example");
    }

    private static IResult Answer(object? data, string? error) => Results.Json(new { data, error });
}
