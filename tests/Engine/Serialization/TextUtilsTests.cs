using Halfling.Serialization;
using Xunit;

namespace Tests.Engine.Serialization;

public class TextUtilsTests
{
    [Fact]
    public void Sanitize_DropsControlCharacters_TrimsAndCutsToTheFieldLength()
    {
        Assert.Equal("Bob the Pilot", TextUtils.SanitizePlayerName("  Bob\n the\t Pilot\r "));
        // Cut to 20 characters, then the space left at the cut is trimmed too.
        Assert.Equal("abcdefghijklmnopqrs", TextUtils.SanitizePlayerName("abcdefghijklmnopqrs tuvwxyz"));
        Assert.Equal(200, TextUtils.SanitizeChatText(new string('x', 500)).Length);
        Assert.Equal("", TextUtils.SanitizeMPGameName(null));
        // Ship names become file names, so path and wildcard characters go.
        Assert.Equal("MyShip v2", TextUtils.SanitizeShipName("My/Ship: v2*?"));
    }
}
