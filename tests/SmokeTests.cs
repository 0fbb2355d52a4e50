using Xunit;
namespace AOIKernel.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Builds() { Assert.NotNull(typeof(aoiWorker)); }
    }
}
