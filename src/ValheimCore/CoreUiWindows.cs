using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AllaRio.ValheimCore;

// Shared window lifetime: Escape closes them top first, and while one is open ValheimCore owns
// the cursor.
public static class CoreUiWindows
{
    public static bool Active => windows.Count != 0;
    // Frame in which a window consumed Escape, so other Escape handlers ignore that frame.
    internal static int EscapeConsumedFrame { get; private set; } = -1;

    static readonly List<Entry> windows = new();

    /// <summary>
    /// Opening again for the same owner first drops its old entry, so each owner holds at most one
    /// entry and moves to the top.
    /// </summary>
    public static void Open(object owner, Action close)
    {
        CloseRegistration(owner);
        // The cursor state is saved only when the first window opens, so nested windows restore
        // the state from before any window opened.
        if (windows.Count == 0)
        {
            previousLock = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
        }
        windows.Add(new Entry { Owner = owner, Close = close, PreviousFocus = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null });
        MaintainCursor();
    }

    public static void CloseRegistration(object owner)
    {
        var removed = false;
        // Searches from the top and removes only the newest entry for the owner.
        for (var i = windows.Count - 1; i >= 0; i--)
        {
            if (windows[i].Owner != owner)
            {
                continue;
            }

            var entry = windows[i];
            var top = i == windows.Count - 1;
            windows.RemoveAt(i);
            removed = true;
            // No base window is selected merely because a ValheimCore window closed underneath it.
            if (top && EventSystem.current)
            {
                EventSystem.current.SetSelectedGameObject(entry.PreviousFocus && entry.PreviousFocus.activeInHierarchy ? entry.PreviousFocus : null);
            }
            break;
        }

        // The cursor is restored only when the last window closes; an unknown owner changes
        // nothing.
        if (!removed || windows.Count != 0)
        {
            return;
        }

        RestoreCursor();
    }

    // Closes the top window on Escape.
    internal static bool HandleEscape() => Active && Input.GetKeyDown(KeyCode.Escape) && CloseTop();

    /// <summary>
    /// Clears text focus and input axes before the close callback, so the Escape press does not
    /// reach a text field or the game this frame.
    /// </summary>
    internal static bool CloseTop()
    {
        if (!Active)
        {
            return false;
        }
        // Recorded before the close runs, so the frame still counts as consumed if the callback
        // throws.
        EscapeConsumedFrame = Time.frameCount;
        var focused = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
        if (focused)
        {
            var tmpField = focused.GetComponent<TMPro.TMP_InputField>();
            if (tmpField)
            {
                tmpField.DeactivateInputField();
            }
            var legacyField = focused.GetComponent<InputField>();
            if (legacyField)
            {
                legacyField.DeactivateInputField();
            }
            EventSystem.current.SetSelectedGameObject(null);
        }
        // IMGUI tracks its own focused control apart from the EventSystem.
        GUI.FocusControl(null);
        // Drops the keys held this frame, so the Escape press does not also reach the game.
        Input.ResetInputAxes();
        var entry = windows[windows.Count - 1];
        // A throwing close callback is logged, and the entry is still removed by the finally
        // block, so a faulty window cannot stay stuck on the stack.
        try { entry.Close(); } catch (Exception exception) { ZLog.LogError("ValheimCore window close failed: " + exception); }
        finally { CloseRegistration(entry.Owner); }
        return true;
    }

    // Keeps the cursor free while a window is open.
    internal static void MaintainCursor()
    {
        if (!Active)
        {
            return;
        }
        // Goes through ZCursor so the game's own cursor handling sees the change.
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }

    static void RestoreCursor()
    {
        ZCursor.LockState = previousLock;
        if (previousCursorVisible)
        {
            ZCursor.Show();
        }
        else
        {
            ZCursor.Hide();
        }
    }

    sealed class Entry
    {
        internal object Owner;
        internal Action Close;
        internal GameObject PreviousFocus;
    }

    static CursorLockMode previousLock;
    static bool previousCursorVisible;
}
