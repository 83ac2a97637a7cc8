namespace LanviTia.Tests;

public class CoreClientTests
{
    [Fact]
    public void Placeholder() { }
}
