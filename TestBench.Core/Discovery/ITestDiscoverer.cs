using TestBench.Core.Model;

namespace TestBench.Core.Discovery;

public interface ITestDiscoverer
{
    Task<IReadOnlyList<DiscoveredTest>> DiscoverAsync(string projectPath, CancellationToken cancellationToken);
}
