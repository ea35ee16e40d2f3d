/*
 * Checks that CommandLine.Parse reads a switch written with --, - or / in any letter case. Mode
 * words are taken in any case and with surrounding spaces, aliases such as MIC and system are
 * accepted, and arguments after the mode are ignored. Unknown switches, a missing mode or an
 * unknown mode word give Invalid.
 */
using PerfectAudioshots.Core;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Tests;

public class CommandLineTests
{
    [Theory]
    [InlineData(new[] { "--toggle", "output" }, AppCommandKind.Toggle, RecordingMode.Output)]
    [InlineData(new[] { "/start", "MIC" }, AppCommandKind.Start, RecordingMode.Input)]
    [InlineData(new[] { "-toggle", " both ", "extra" }, AppCommandKind.Toggle, RecordingMode.Both)]
    [InlineData(new[] { "--TOGGLE", "system" }, AppCommandKind.Toggle, RecordingMode.Output)]
    public void CommandWithModeIsReadInAnySpelling(string[] args, AppCommandKind kind, RecordingMode mode) =>
        Assert.Equal(new AppCommand(kind, mode), CommandLine.Parse(args));

    /// <summary>
    /// Blank arguments count as no arguments and give a plain Run. Switches that take no mode build
    /// an AppCommand with the kind alone.
    /// </summary>
    [Theory]
    [InlineData(new string[0], AppCommandKind.Run)]
    [InlineData(new[] { " ", "" }, AppCommandKind.Run)]
    [InlineData(new[] { "--autostart" }, AppCommandKind.Autostart)]
    [InlineData(new[] { "--save-buffer" }, AppCommandKind.SaveBuffer)]
    [InlineData(new[] { "--record" }, AppCommandKind.Invalid)]
    [InlineData(new[] { "--toggle" }, AppCommandKind.Invalid)]
    [InlineData(new[] { "--start", "speakers" }, AppCommandKind.Invalid)]
    public void PlainRunsAndMistakes(string[] args, AppCommandKind kind) =>
        Assert.Equal(new AppCommand(kind), CommandLine.Parse(args));
}
