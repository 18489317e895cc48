// Stand-in for the outside Welrodex.Model library (no registry serves it): a chain network's settings.
namespace Welrodex.Model.Services;

public record Network(string Island, string Chain, string Name, long ChainId);
