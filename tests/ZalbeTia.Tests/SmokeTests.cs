using Xunit;

namespace ZalbeTia.Tests;

public class SmokeTests
{
    [Fact]
    public void Builds() => Assert.True(true);
}
