using PerfectAudioshots.Types;

namespace PerfectAudioshots.Hotkeys;

public static class HotkeyRules
{
    /// <summary>
    /// The actions whose keys equal another action's, each once. The mode does not count, and
    /// unassigned bindings never clash.
    /// </summary>
    public static IReadOnlyList<HotkeyAction> FindDuplicates(IReadOnlyDictionary<HotkeyAction, HotkeyBinding> bindings) =>
        bindings
            .Where(item => item.Value.IsAssigned
                && bindings.Any(other => other.Key != item.Key && other.Value.SameKeys(item.Value)))
            .Select(item => item.Key)
            .ToList();
}
