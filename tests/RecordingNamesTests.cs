/*
 * Tests RecordingNames against real files in a fresh temporary folder that Dispose deletes.
 * CommonName gives the shared name of a recording's files without their _sys or _mic tails. Rename
 * moves every file to a trimmed title with the same tails, adding a number to the title when a
 * file of that name exists. Each created file holds its own original path, so its content shows
 * which file a renamed path came from.
 */
using PerfectAudioshots.Core;

namespace PerfectAudioshots.Tests;

public sealed class RecordingNamesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("names-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string[] Create(params string[] names)
    {
        var files = names.Select(name => Path.Combine(_folder, name)).ToArray();
        foreach (var file in files)
            File.WriteAllText(file, file);
        return files;
    }

    private string[] Names() => Directory.GetFiles(_folder).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public void TwoFileRecordingKeepsEachTail()
    {
        var files = Create("Rec 2024-05-01_sys.wav", "Rec 2024-05-01_mic.wav");
        Assert.Equal("Rec 2024-05-01", RecordingNames.CommonName(files));

        // Leading and trailing spaces of the title are dropped, giving Interview_sys.wav rather
        // than a name with spaces.
        var renamed = RecordingNames.Rename(files, "  Interview ");

        Assert.Equal([Path.Combine(_folder, "Interview_sys.wav"), Path.Combine(_folder, "Interview_mic.wav")], renamed);
        Assert.Equal(["Interview_mic.wav", "Interview_sys.wav"], Names());
        Assert.Equal(files[0], File.ReadAllText(renamed[0]));
    }

    [Fact]
    public void TakenNameGetsNumberForTheWholeRecording()
    {
        var files = Create("Rec_sys.wav", "Rec_mic.wav", "Talk_mic.wav");

        var renamed = RecordingNames.Rename(files[..2], "Talk");

        // Only Talk_mic.wav exists, yet both files get (2), so the two tracks keep one shared
        // title.
        Assert.Equal([Path.Combine(_folder, "Talk (2)_sys.wav"), Path.Combine(_folder, "Talk (2)_mic.wav")], renamed);
        Assert.Equal(["Talk (2)_mic.wav", "Talk (2)_sys.wav", "Talk_mic.wav"], Names());
    }

    [Fact]
    public void SameTitleLeavesFilesAsTheyAre()
    {
        var files = Create("Rec_sys.wav", "Rec_mic.wav");

        // Same checks that the very array passed in comes back, so Rename returns early when the
        // title equals the current common name.
        Assert.Same(files, RecordingNames.Rename(files, RecordingNames.CommonName(files)));
        Assert.Equal(["Rec_mic.wav", "Rec_sys.wav"], Names());
    }

    [Theory]
    [InlineData("   ")]
    [InlineData("//")]
    [InlineData(" . .")]
    public void TitleWithNothingUsableThrowsAndTouchesNoFile(string title)
    {
        var files = Create("Rec.wav");

        // The exception comes before any move, since the folder still holds only Rec.wav.
        Assert.Throws<ArgumentException>(() => RecordingNames.Rename(files, title));
        Assert.Equal(["Rec.wav"], Names());
    }
}
