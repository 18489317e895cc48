// Stand-in for the outside Welrodex.Lib library (no registry serves it): the wallet a deployment goes through.
// The wallet is a device; connecting it here only records that the user chose to connect.
namespace Welrodex.Lib.Shared.Blockchain;

public interface IWallet
{
    bool IsConnected { get; }
}

public class EthereumRpcBasedWallet : IWallet
{
    public bool IsConnected { get; set; }

    /// <summary>
    /// The compiler service's answer: solc's standard JSON output in data, or a message in error.
    /// </summary>
    public class CompilationResponse
    {
        public string? error { get; set; }
        public CompilationData? data { get; set; }
    }

    public class CompilationData
    {
        public List<CompilationError>? errors { get; set; }

        /// <summary>
        /// Source file name to contract name to contract.
        /// </summary>
        public Dictionary<string, Dictionary<string, CompiledContract>>? contracts { get; set; }
    }

    public class CompilationError
    {
        public string? formattedMessage { get; set; }
    }

    public class CompiledContract
    {
        public object? abi { get; set; }
        public CompiledEvm evm { get; set; } = new();
    }

    public class CompiledEvm
    {
        public CompiledBytecode bytecode { get; set; } = new();
    }

    public class CompiledBytecode
    {
        public string? @object { get; set; }
    }
}

public class NearWallet : IWallet
{
    public bool IsConnected { get; set; }
}
