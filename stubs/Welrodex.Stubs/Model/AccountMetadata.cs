// Stand-in for the outside Welrodex.Model library (no registry serves it): where an account is deployed.
namespace Welrodex.Model;

public enum Blockchain
{
    Ethereum,
    Near
}

public enum BlockchainKind
{
    Testnet,
    Mainnet
}

public class AccountMetadata
{
    public Blockchain SelectedChain { get; set; }
    public BlockchainKind SelectedBlockchainKind { get; set; }

    /// <summary>
    /// The Near account names the contract is deployed to.
    /// </summary>
    public string? NearMainnet { get; set; }
    public string? NearTestnet { get; set; }

    /// <summary>
    /// The Ethereum contract addresses.
    /// </summary>
    public string? EthereumMainnet { get; set; }
    public string? EthereumTestnet { get; set; }

    /// <summary>
    /// The contract address on Ethereum, the account name on Near.
    /// </summary>
    public string? GetAddress(BlockchainKind kind) => (SelectedChain, kind) switch
    {
        (Blockchain.Near, BlockchainKind.Mainnet) => NearMainnet,
        (Blockchain.Near, _) => NearTestnet,
        (_, BlockchainKind.Mainnet) => EthereumMainnet,
        _ => EthereumTestnet
    };

    public void SetAddress(BlockchainKind kind, string? address)
    {
        switch (SelectedChain, kind)
        {
            case (Blockchain.Near, BlockchainKind.Mainnet): NearMainnet = address; break;
            case (Blockchain.Near, _): NearTestnet = address; break;
            case (_, BlockchainKind.Mainnet): EthereumMainnet = address; break;
            default: EthereumTestnet = address; break;
        }
    }

    /// <summary>
    /// The network the selected chain and kind live on, e.g. "ethereum-testnet".
    /// </summary>
    public string GetIsland(BlockchainKind kind) => $"{SelectedChain}-{kind}".ToLowerInvariant();
}
