using BepInEx.Configuration;
using UnityEngine;

namespace AllaRio.ValheimCore;

// A shortcut counts as pressed only when its main key went down this frame, all of its modifiers
// are held, and no other modifier is held.
internal static class CoreInput
{
    private static readonly KeyCode[] ModifierKeys = { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt };

    internal static bool IsDown(KeyboardShortcut shortcut)
    {
        var main = shortcut.MainKey;
        // A shortcut with no main key never fires.
        if (main == KeyCode.None || !Input.GetKeyDown(main))
        {
            return false;
        }
        // Modifiers are polled as held, not newly pressed, so they may go down in any earlier
        // frame.
        foreach (var modifier in shortcut.Modifiers)
        {
            if (!Input.GetKey(modifier))
            {
                return false;
            }
        }
        // A held modifier outside the shortcut cancels it, so Ctrl+X does not also fire as plain
        // X. The main key is skipped so a shortcut whose main key is itself a modifier still
        // matches.
        foreach (var key in ModifierKeys)
        {
            if (key != main && Input.GetKey(key) && !Contains(shortcut, key))
            {
                return false;
            }
        }
        return true;
    }

    private static bool Contains(KeyboardShortcut shortcut, KeyCode key)
    {
        foreach (var modifier in shortcut.Modifiers)
        {
            if (modifier == key)
            {
                return true;
            }
        }
        return false;
    }
}
