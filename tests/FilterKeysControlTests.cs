/*
 * Runs FilterKeysControl once per call with one argument and checks the pair of exit code and
 * first stdout line. The shortcut state set by one run carries into the next, so the order of
 * calls within a test matters.
 */
using Xunit;

public class FilterKeysControlTests
{
    static (int?, string?) Run(string arguments, bool display = true)
    {
        using var program = new Started("FilterKeysControl", arguments, display);
        int? code = program.Exit();
        // Line(0) is read after Exit has drained stdout, so null means the program printed
        // nothing.
        return (code, program.Line(0));
    }

    [Fact]
    public void ShortcutFollowsEnableAndDisable()
    {
        Assert.Equal((0, "enabled"), Run("enable-shortcut"));
        Assert.Equal((0, "enabled"), Run("status"));
        Assert.Equal((0, "disabled"), Run("disable-shortcut"));
        Assert.Equal((0, "disabled"), Run(""));
    }

    [Fact]
    public void UnknownArgumentChangesNothingAndNoDisplayFails()
    {
        Assert.Equal((0, "enabled"), Run("enable-shortcut"));
        try
        {
            Assert.Equal((2, null), Run("toggle"));
            Assert.Equal((0, "enabled"), Run("status"));
            Assert.Equal((1, null), Run("status", display: false));
        }
        finally
        {
            Run("disable-shortcut"); // Five Shift presses would turn on sticky keys.
        }
    }
}
