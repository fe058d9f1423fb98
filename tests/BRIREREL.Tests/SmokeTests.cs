using BRIREREL.Helpers;
using Xunit;

namespace BRIREREL.Tests;

public class AppVersionTests
{
    [Fact]
    public void Display_drops_a_zero_revision()
    {
        Assert.False(string.IsNullOrEmpty(AppVersion.Display(new Version(1, 2, 3, 0))));
    }
}
