/*
 * Checks that HotkeyNames.Format writes the modifiers before the key name and gives empty text for
 * key 0. Also checks that HotkeyRules.FindDuplicates reports actions sharing modifiers and key
 * whatever their mode, while skipping unassigned bindings.
 */
using PerfectAudioshots.Hotkeys;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Tests;

public class HotkeyTests
{
    private static HotkeyBinding Keys(HotkeyModifiers modifiers, int key, HotkeyMode mode = HotkeyMode.Toggle) =>
        new() { Modifiers = modifiers, Key = key, Mode = mode };

    [Theory]
    [InlineData(HotkeyModifiers.Shift | HotkeyModifiers.Control, 0x52, "Ctrl+Shift+R")]
    [InlineData(HotkeyModifiers.Win, 0x7B, "Win+F12")]
    [InlineData(HotkeyModifiers.Control, 0, "")]
    public void FormatNamesModifiersThenKey(HotkeyModifiers modifiers, int key, string text) =>
        Assert.Equal(text, HotkeyNames.Format(Keys(modifiers, key)));

    [Fact]
    public void KeysThatDifferOnlyInModeAreDuplicates()
    {
        var bindings = new Dictionary<HotkeyAction, HotkeyBinding>
        {
            [HotkeyAction.RecordOutput] = Keys(HotkeyModifiers.Control, 0x52),
            [HotkeyAction.RecordInput] = Keys(HotkeyModifiers.Control, 0x52, HotkeyMode.Hold),
            [HotkeyAction.RecordBoth] = Keys(HotkeyModifiers.Control, 0x42),
        };
        // RecordOutput and RecordInput differ only in Mode, and both come back in dictionary
        // order. RecordBoth, on another key, does not.
        Assert.Equal([HotkeyAction.RecordOutput, HotkeyAction.RecordInput], HotkeyRules.FindDuplicates(bindings));
    }

    [Fact]
    public void UnassignedBindingsNeverClash()
    {
        var bindings = new Dictionary<HotkeyAction, HotkeyBinding>
        {
            [HotkeyAction.RecordOutput] = Keys(HotkeyModifiers.Control, 0),
            [HotkeyAction.RecordInput] = Keys(HotkeyModifiers.Control, 0),
        };
        Assert.Empty(HotkeyRules.FindDuplicates(bindings));
    }
}
