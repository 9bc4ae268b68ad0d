namespace PridaRio.Tests;

public class SmokeTests
{
    [Fact]
    public void Parses() => Assert.Equal(["a"], PridaRio.Engine.YakUninstaller.ParsePackageList("a (1.0)\nxx"));
}
