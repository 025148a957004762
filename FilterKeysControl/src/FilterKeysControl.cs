/*
 * Reads the Windows FilterKeys settings, optionally switches the flag for the FilterKeys keyboard
 * shortcut from one argument, then prints whether that flag is set. Exit code 0 means success, 1 a
 * failed call or exception, and 2 an unrecognised argument.
 */
using System;
using System.Runtime.InteropServices;

internal class FilterKeysControl
{
    private struct FilterKeys
    {
        public uint size;
        public uint flags;
        public uint wait;
        public uint delay;
        public uint repeat;
        public uint bounce;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, ref FilterKeys value, uint flags);

    private static int Main(string[] args)
    {
        try
        {
            FilterKeys keys = new FilterKeys();
            // The size field must be filled in before the get call (SPI_GETFILTERKEYS), or the
            // system rejects the structure.
            keys.size = (uint)Marshal.SizeOf(keys);
            if (!SystemParametersInfo(0x32, keys.size, ref keys, 0))
            {
                return 1;
            }

            // No arguments, "status", or two or more arguments skip the write and only report the
            // current state.
            if (args.Length == 1 && args[0] != "status")
            {
                if (args[0] == "disable-shortcut")
                {
                    keys.flags &= ~0x00000004u;
                }
                else if (args[0] == "enable-shortcut")
                {
                    keys.flags |= 0x00000004u;
                }
                else
                {
                    return 2;
                }

                // Writes back the structure that was just read, so only the shortcut bit changes.
                // The flags save the change to the user profile and broadcast it.
                if (!SystemParametersInfo(0x33, keys.size, ref keys, 0x00000002 | 0x00000001))
                {
                    return 1;
                }
            }

            Console.WriteLine((keys.flags & 0x00000004u) != 0 ? "enabled" : "disabled");
            return 0;
        }
        catch
        {
            return 1;
        }
    }
}
