/*
 * Stores, reads and removes one user-supplied audio file per alert category on disk. Every public
 * entry point checks the category against a fixed, case-insensitive set before it touches a file.
 * SaveSound also checks the data's size and its leading bytes before writing. The category is
 * trimmed and lowercased to build the file name, so differently cased inputs share one file. Saves
 * write to a temporary name and then move it over the destination.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxveRo.Manager.Services;

/// <summary>
/// Manages custom alert-sound files for each alert category.
/// Bytes are stored under the app data directory in <c>alert-sounds\{kind}.audio</c>.
/// 5 MB per file limit prevents paste-bomb disk/memory abuse.
/// </summary>
public sealed class AlertSoundService
{
    public const int MaxSoundFileBytes = 5 * 1024 * 1024; // 5 MiB

    /// <summary>
    /// Comparison ignores case, so "ProcessFailed" passes IsValidKind, and GetSoundPath then maps
    /// it to processfailed.audio.
    /// </summary>
    private static readonly HashSet<string> AllowedKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "processFailed",
        "navigationError",
        "unexpectedClose",
        "characterDead",
        "autoStopped",
        "weightHigh",
        "gameDisconnected",
    };

    private readonly string _soundsDirectory;

    public AlertSoundService(string? directoryOverride = null)
    {
        // Without an override, files live in the alert-sounds folder under the app data directory;
        // the folder is created only when a sound is saved.
        _soundsDirectory = directoryOverride
            ?? Path.Combine(IxveRo.Manager.Configuration.AppSettings.DataDirectory, "alert-sounds");
    }

    public static bool IsValidKind(string? kind) =>
        !string.IsNullOrWhiteSpace(kind) && AllowedKinds.Contains(kind.Trim());

    public static bool IsValidAudioHeader(ReadOnlySpan<byte> data)
    {
        // The RIFF check reads offsets 8 to 11, so anything under 12 bytes is rejected, even if it
        // starts with a shorter signature such as ID3.
        if (data.Length < 12)
        {
            return false;
        }

        // RIFF/WAVE.
        if (data[0] == (byte)'R' &&
            data[1] == (byte)'I' &&
            data[2] == (byte)'F' &&
            data[3] == (byte)'F' &&
            data[8] == (byte)'W' &&
            data[9] == (byte)'A' &&
            data[10] == (byte)'V' &&
            data[11] == (byte)'E')
        {
            return true;
        }

        // OGG Vorbis.
        if (data[0] == (byte)'O' && data[1] == (byte)'g' && data[2] == (byte)'g' && data[3] == (byte)'S')
        {
            return true;
        }

        // MP3 with ID3 tag.
        if (data[0] == (byte)'I' && data[1] == (byte)'D' && data[2] == (byte)'3')
        {
            return true;
        }

        // MPEG frame sync word.
        if (data[0] == 0xFF && (data[1] & 0xE0) == 0xE0)
        {
            return true;
        }

        return false;
    }

    public Dictionary<string, bool> GetCustomSoundAvailability()
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // There is one entry per allowed kind, keyed by the set's own casing, and it is true only
        // where that kind's file exists.
        foreach (var kind in AllowedKinds)
        {
            result[kind] = File.Exists(GetSoundPath(kind));
        }

        return result;
    }

    public (bool Success, string? Error) SaveSound(string kind, byte[] data)
    {
        if (!IsValidKind(kind))
        {
            return (false, "Invalid alert sound category.");
        }

        if (data == null || data.Length == 0)
        {
            return (false, "Audio file is empty.");
        }

        if (data.Length > MaxSoundFileBytes)
        {
            return (false, "Audio file exceeds 5 MB limit.");
        }

        if (!IsValidAudioHeader(data))
        {
            return (false, "Only MP3, WAV, or OGG audio files are supported.");
        }

        Directory.CreateDirectory(_soundsDirectory);
        var destPath = GetSoundPath(kind);
        var tempPath = destPath + ".tmp";
        // Writing the temporary file first means the destination is replaced by a single move,
        // rather than being left half-written if the write fails partway.
        File.WriteAllBytes(tempPath, data);
        File.Move(tempPath, destPath, overwrite: true);
        return (true, null);
    }

    public bool TryReadSound(string kind, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (!IsValidKind(kind))
        {
            return false;
        }

        var path = GetSoundPath(kind);
        if (!File.Exists(path))
        {
            return false;
        }

        bytes = File.ReadAllBytes(path);
        // An existing but zero-byte file counts as no custom sound, although bytes is still
        // assigned the empty array.
        return bytes.Length > 0;
    }

    public bool ResetSound(string kind)
    {
        if (!IsValidKind(kind))
        {
            return false;
        }

        // Returns true whether or not a file existed, so resetting a kind that has no custom sound
        // also succeeds.
        var path = GetSoundPath(kind);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return true;
    }

    /// <summary>
    /// Callers validate kind first; the trim here matches the trim in IsValidKind, so " weightHigh
    /// " resolves to weighthigh.audio.
    /// </summary>
    private string GetSoundPath(string kind) =>
        Path.Combine(_soundsDirectory, kind.Trim().ToLowerInvariant() + ".audio");
}
