using System;

namespace CDFControl
{
    /// <summary>
    /// The Win32 MOD_ values a hotkey is registered with.
    /// </summary>
    [Flags]
    public enum ModifierKeys
    {
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }
}
