/*
 * Reports whether hotkeys should be ignored because text entry or a popup has focus. It checks the
 * game's text input dialog, the popup, and any input field above the UI object the event system
 * has selected. A positive result is remembered by frame, so the block holds one frame longer.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RPGEquipment;

internal static class HotkeyInput
{
    internal static bool Blocked()
    {
        var active = TextInput.IsVisible() || UnifiedPopup.WasVisibleThisFrame();
        var text = TextInput.instance;
        if (text != null)
        {
            active |= text.m_panel != null && text.m_panel.activeInHierarchy ||
                (text.m_inputField != null && text.m_inputField.isActiveAndEnabled && text.m_inputField.isFocused);
        }
        var eventSystem = EventSystem.current;
        var selected = eventSystem == null ? null : eventSystem.currentSelectedGameObject;
        if (selected != null && selected.activeInHierarchy)
        {
            var tmpField = selected.GetComponentInParent<TMP_InputField>();
            var field = selected.GetComponentInParent<InputField>();
            active |= tmpField != null && tmpField.isActiveAndEnabled || field != null && field.isActiveAndEnabled;
        }
        // Dialog UI may spend a frame losing focus before it opens.
        if (active)
        {
            lastTextFrame = Time.frameCount;
        }
        // Example: if the check is active on frame 100, lastTextFrame becomes 100, so frames 100
        // and 101 stay blocked and frame 102 does not.
        return active || Time.frameCount <= lastTextFrame + 1;
    }

    private static int lastTextFrame = -2;
}
