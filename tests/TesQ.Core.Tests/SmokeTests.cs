using TesQ.Core.Engines;

namespace TesQ.Core.Tests;

public class SmokeTests : CoreTestBase
{
    [Fact]
    public void Startup_JoinsTheCore()
    {
        Assert.Empty(Queue.GetActiveQueue());
    }
}
