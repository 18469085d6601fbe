/*
 * Checks the per-kind alert sound store in a throwaway temp directory: saving, reading, listing
 * and resetting custom sounds, rejecting bad kinds, sizes and headers, and judging raw audio
 * headers. xUnit makes a new instance for each test, so each test gets its own directory, and
 * Dispose deletes it. Sound data comes from Wav, which puts a 12-byte WAV header at the front of a
 * zero-filled buffer.
 */
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public sealed class AlertSoundServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ixvero-sounds-").FullName;
    /// <summary>
    /// The tests never create this subfolder, yet files are written into it at the end of the first
    /// test, so saving through the service is what brings it into being.
    /// </summary>
    private string SoundsDir => Path.Combine(_dir, "alert-sounds");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// CopyTo throws when the buffer is shorter than the 12 header bytes, which is why the size
    /// theory builds at least 12 bytes and then slices down.
    /// </summary>
    private static byte[] Wav(int length)
    {
        var data = new byte[length];
        "RIFF\0\0\0\0WAVE"u8.CopyTo(data);
        return data;
    }

    [Fact]
    public void SaveReadReset_CustomSoundForOneKind()
    {
        var service = new AlertSoundService(SoundsDir);
        var wav = Wav(64);

        Assert.Equal((true, (string?)null), service.SaveSound("characterDead", wav));
        // The availability map is taken before the reset and checked after it, so it is a
        // snapshot: it still shows characterDead as true.
        var available = service.GetCustomSoundAvailability();
        // Kind lookup trims and ignores case, so " CharacterDead " and "characterdead" both reach
        // the sound saved as "characterDead".
        Assert.True(service.TryReadSound(" CharacterDead ", out var read));
        Assert.Equal(wav, read);
        Assert.True(service.ResetSound("characterdead"));

        Assert.Equal(7, available.Count);
        Assert.Equal(["characterDead"], available.Where(kv => kv.Value).Select(kv => kv.Key));
        // After a reset the out array is empty rather than null.
        Assert.False(service.TryReadSound("characterDead", out read));
        Assert.Empty(read);
        Assert.DoesNotContain(true, service.GetCustomSoundAvailability().Values);
        // Resetting a valid kind that has no custom sound still returns true.
        Assert.True(service.ResetSound("characterDead"));
        Assert.Empty(Directory.GetFiles(SoundsDir));
        // An empty file counts as no custom sound.
        File.WriteAllBytes(Path.Combine(SoundsDir, "autostopped.audio"), []);
        Assert.False(service.TryReadSound("autoStopped", out _));
    }

    /// <summary>
    /// Kinds are checked before size and header, so the bad-kind rows use a valid 64-byte buffer.
    /// Exactly MaxSoundFileBytes is accepted, and one byte more is rejected.
    /// </summary>
    [Theory]
    [InlineData("bogus", 64, "Invalid alert sound category.")]
    [InlineData("../weightHigh", 64, "Invalid alert sound category.")]
    [InlineData(" ", 64, "Invalid alert sound category.")]
    [InlineData("weightHigh", 0, "Audio file is empty.")]
    [InlineData("weightHigh", AlertSoundService.MaxSoundFileBytes + 1, "Audio file exceeds 5 MB limit.")]
    [InlineData("weightHigh", 11, "Only MP3, WAV, or OGG audio files are supported.")]
    [InlineData("weightHigh", AlertSoundService.MaxSoundFileBytes, null)]
    public void SaveSound_RejectsBadKindSizeOrHeader(string kind, int length, string? expectedError)
    {
        var service = new AlertSoundService(SoundsDir);

        // Eleven bytes are a WAV header cut short.
        var (success, error) = service.SaveSound(kind, Wav(Math.Max(length, 12))[..length]);

        Assert.Equal((expectedError is null, expectedError), (success, error));
        // Only the accepted row leaves a stored weightHigh sound, and it is stored at full length.
        // A rejected save leaves nothing behind.
        Assert.Equal(success, service.TryReadSound("weightHigh", out var stored));
        Assert.Equal(success ? length : 0, stored.Length);
        // Unlike a valid kind with no file, an invalid kind makes ResetSound return false.
        if (error == "Invalid alert sound category.")
            Assert.False(service.ResetSound(kind) || service.TryReadSound(kind, out _));
    }

    [Theory]
    [InlineData("52494646000000005741564566", true)]
    [InlineData("4F67675300000000000000000000", true)]
    [InlineData("494433040000000000000000", true)]
    [InlineData("FFFB90640000000000000000", true)]
    [InlineData("FFE000000000000000000000", true)]
    [InlineData("FF1F00000000000000000000", false)]
    [InlineData("524946460000000041564920", false)]
    [InlineData("4944330400000000000000", false)]
    [InlineData("000000000000000000000000", false)]
    public void IsValidAudioHeader_KnowsWavOggAndMp3(string hex, bool expected)
    {
        // The method takes raw leading bytes with no file involved. Each row gives a header as hex
        // along with the verdict the detector must return.
        Assert.Equal(expected, AlertSoundService.IsValidAudioHeader(Convert.FromHexString(hex)));
    }
}
