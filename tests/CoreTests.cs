using Xunit;
namespace Seagull.Integrations.Tests
{
    public class CoreTests
    {
        [Fact]
        public void Placeholder() { Assert.True(true); }
    }
}
