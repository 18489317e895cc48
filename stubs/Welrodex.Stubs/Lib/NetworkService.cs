// Stand-in for the outside Welrodex.Lib library (no registry serves it): the networks an island names.
using Welrodex.Model.Services;

namespace Welrodex.Lib.Services;

public class NetworkService
{
    private static readonly Network[] Networks =
    {
        new("ethereum-testnet", "ethereum", "sepolia", 11155111),
        new("ethereum-mainnet", "ethereum", "mainnet", 1),
        new("near-testnet", "near", "testnet", 0),
        new("near-mainnet", "near", "mainnet", 0),
    };

    public Network GetNetwork(string island) =>
        Networks.FirstOrDefault(x => x.Island == island) ?? throw new ArgumentException($"Unknown network {island}");
}

/// <summary>
/// An event whose handlers are awaited.
/// </summary>
public delegate Task AsyncEventHandler(bool state);
