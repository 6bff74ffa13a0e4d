/*
 * Lists the keys offered for binding and reports which game action, if any, already uses a key by
 * reading the game's input map through reflection.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RPGEquipment;

internal static class KeyBindings
{
    /// <summary>
    /// Sixteen fixed keys followed by the 26 letters A through Z, relying on those KeyCode values
    /// being consecutive.
    /// </summary>
    internal static readonly KeyCode[] Choices = new[]
    {
        KeyCode.F6, KeyCode.F7, KeyCode.F8, KeyCode.F9, KeyCode.F10, KeyCode.F11, KeyCode.F12,
        KeyCode.Alpha9, KeyCode.Alpha0, KeyCode.Insert, KeyCode.Home, KeyCode.End, KeyCode.PageUp,
        KeyCode.PageDown, KeyCode.Delete, KeyCode.BackQuote
    }.Concat(Enumerable.Range((int)KeyCode.A, 26).Select(k => (KeyCode)k)).ToArray();

    // Returns the game action already bound to the key, if any.
    internal static string GameConflict(KeyCode key)
    {
        if (ZInput.instance == null) return "input settings unavailable";
        var buttonsField = AccessTools.Field(typeof(ZInput), "m_buttons");
        if (!(buttonsField?.GetValue(ZInput.instance) is IDictionary buttons)) return "input settings unavailable";
        var pathMethod = AccessTools.Method(typeof(ZInput), "KeyCodeToPath", new[] { typeof(KeyCode), typeof(bool) });
        if (pathMethod == null) return "input settings unavailable";
        // The method is static, hence the null target; its path is compared case-insensitively
        // with each binding's effective path.
        var path = pathMethod.Invoke(null, new object[] { key, false }) as string;
        if (string.IsNullOrEmpty(path)) return "unsupported key";
        foreach (DictionaryEntry button in buttons)
        {
            // Entries whose value lacks a ButtonAction property give a null action and are
            // skipped.
            var property = AccessTools.Property(button.Value.GetType(), "ButtonAction");
            var action = property?.GetValue(button.Value, null) as InputAction;
            if (action?.bindings.Any(b => string.Equals(b.effectivePath, path, System.StringComparison.OrdinalIgnoreCase)) == true)
                return button.Key.ToString();
        }
        // Null means no action uses the key; any other result is text, either an action name or
        // one of the messages above.
        return null;
    }
}
