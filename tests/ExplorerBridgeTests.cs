/*
 * Starts ExplorerBridge with a key binding, mostly over the stub Explorer window, presses keys
 * with xdotool and reads its stdout and stderr through Started. A hold of the bound key over
 * Explorer yields exactly one SelectionRead line, while no Explorer, a held button, the off
 * command or another binding yield none within Quiet.
 */
using Xunit;

public class ExplorerBridgeTests
{
    // On this host Shell.Application does not exist, so a hold ends at the selection read.
    const string SelectionRead = "{\"type\":\"error\",\"message\":\"Unmanaged activation is not supported\"}";
    /// <summary>
    /// How long a test waits before taking the absence of a line as proven; a line arriving later
    /// passes unseen.
    /// </summary>
    const int Quiet = 2000;

    /// <summary>
    /// Used where the bridge must already be running before input; the rejected-binding theory
    /// starts it directly because it expects an exit.
    /// </summary>
    static Started Bridge(string binding)
    {
        var bridge = new Started("ExplorerBridge", binding);
        Thread.Sleep(2000); // Mono's start-up, the timer and the hook.
        return bridge;
    }

    [Theory]
    [InlineData("shift")] // Does not parse.
    [InlineData("4112")] // Shift then Shift.
    public void BindingThatFailsItsCheckExitsAtOnceWithNoOutput(string binding)
    {
        using var bridge = new Started("ExplorerBridge", binding);
        Assert.NotNull(bridge.Exit());
        Assert.Null(bridge.Line(0));
    }

    [Fact]
    public void HoldOverExplorerReadsTheSelectionOnce()
    {
        using var explorer = Started.Explorer();
        using var bridge = Bridge("16");
        Started.Hold("shift");
        Assert.Equal(SelectionRead, bridge.Line());
        // A null here shows that one hold gives only one read.
        Assert.Null(bridge.Line(Quiet));
    }

    [Fact]
    public void HoldGivesNothingWithoutExplorerInFrontOrWithAButtonHeld()
    {
        using (var bridge = Bridge("16"))
        {
            Started.Hold("shift");
            Assert.Null(bridge.Line(Quiet));
        }
        using var explorer = Started.Explorer();
        using var clicking = Bridge("16");
        Started.Input("keydown shift mousedown 1");
        Thread.Sleep(600);
        Started.Input("mouseup 1 keyup shift");
        Assert.Null(clicking.Line(Quiet));
    }

    [Fact]
    public void StdinTurnsTheHelperOffAndOnAndChangesTheBinding()
    {
        using var explorer = Started.Explorer();
        using var bridge = Bridge("16");
        bridge.Send("off");
        Started.Hold("shift");
        Assert.Null(bridge.Line(Quiet));

        bridge.Send("on");
        Started.Hold("shift");
        Assert.Equal(SelectionRead, bridge.Line());

        // Rebinding to 17 makes Ctrl the trigger, so Shift now reads nothing.
        bridge.Send("17");
        Started.Hold("shift");
        Assert.Null(bridge.Line(Quiet));
        Started.Hold("ctrl");
        Assert.Equal(SelectionRead, bridge.Line());
    }

    [Fact]
    public void HookKeepsTheSecondKeyOfTheBindingFromTheFileView()
    {
        using var explorer = Started.Explorer();
        // 16656 is 0x4110: the low byte 0x10 is Shift and the high byte 0x41 is A, the key the
        // stderr line reports as kept.
        using (var bridge = Bridge("16656")) // Shift then A.
        {
            Started.Input("keydown shift key a keyup shift");
            Assert.True(bridge.ErrorWith("key 0x41 kept"));
        }
        using var single = Bridge("16");
        Started.Input("keydown shift key a keyup shift");
        Assert.False(single.ErrorWith("kept", Quiet));
    }
}
