/*
 * Starts GripRelease while xdotool holds the left button and checks that it keeps running, then
 * that it exits 0 once the button is released or 1 on Escape.
 */
using Xunit;

public class GripReleaseTests
{
    [Fact]
    public void ExitsZeroWhenTheLeftButtonGoesUp()
    {
        Started.Input("mousedown 1");
        using var grip = new Started("GripRelease");
        try
        {
            // Null means the program is still running after 1.5 s with the button down.
            Assert.Null(grip.Exit(1500));
        }
        finally
        {
            Started.Input("mouseup 1");
        }
        Assert.Equal(0, grip.Exit(5000));
    }

    [Fact]
    public void EscapeWhileTheButtonIsHeldExitsOne()
    {
        Started.Input("mousedown 1");
        using var grip = new Started("GripRelease");
        try
        {
            Assert.Null(grip.Exit(1500));
            Started.Input("keydown Escape");
            Assert.Equal(1, grip.Exit(5000));
        }
        finally
        {
            Started.Input("keyup Escape mouseup 1");
        }
    }
}
