using Xunit;
namespace LorveLix.Tests {
    public class SmokeTests {
        [Fact]
        public void Builds() { Assert.Equal("ko", Lang.Code); }
    }
}
