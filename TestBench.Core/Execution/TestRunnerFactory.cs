/*
 * Picks a runner from the engine setting: VsTest gets a VsTestRunner and every other value a
 * DotnetTestRunner, while the RunOptions overload reads Engine.
 */
namespace TestBench.Core.Execution;

public static class TestRunnerFactory
{
    public static ITestRunner Create(TestEngine engine) => engine switch
    {
        TestEngine.VsTest => new VsTestRunner(),
        _ => new DotnetTestRunner()
    };

    public static ITestRunner Create(RunOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return Create(options.Engine);
    }
}
