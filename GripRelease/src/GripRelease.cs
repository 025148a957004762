/*
 * Polls about every 16 ms, up to 1500 times (roughly 24 seconds), for the left mouse button's
 * release: exit code 0 on release, 1 on Escape or timeout.
 */
using System.Runtime.InteropServices;
using System.Threading;

internal class GripRelease {
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    private static int Main() {
        for (int i = 0; i < 1500; i++) {
            // The high bit means the key is down right now; Escape is checked first, so it wins
            // when both happen.
            if ((GetAsyncKeyState(0x1B) & 0x8000) != 0) return 1;
            if ((GetAsyncKeyState(0x01) & 0x8000) == 0) return 0;
            Thread.Sleep(16);
        }
        return 1;
    }
}
