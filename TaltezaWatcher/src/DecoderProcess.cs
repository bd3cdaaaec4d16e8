/*
 * Runs an external replay decoder on one file and turns its JSON standard output into a
 * DecodeResult. A missing executable, a nonzero exit code, a timeout, or an I/O, JSON or Win32
 * error becomes a "failed" result instead of an exception; only the caller's own cancellation is
 * rethrown. A separate static helper reads the recording time straight from a replay's binary
 * header and returns null whenever the layout or the date cannot be read.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Talteza.Watcher;

public sealed class DecoderProcess(string path)
{
    public async Task<DecodeResult> CountAsync(string replayPath, CancellationToken cancel)
    {
        if (!File.Exists(path))
            return new("failed", "Replay decoder is missing. Extract the full Windows package.", null);

        var info = new ProcessStartInfo(path)
        {
            WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        info.ArgumentList.Add(replayPath);
        // The child process inherits this process's environment, minus this one variable.
        info.Environment.Remove("CHESTCOUNTER_DEBUG");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The linked source trips on the caller's token or after 75 seconds, whichever comes
        // first, and that one token bounds every read and the wait.
        timeout.CancelAfter(TimeSpan.FromSeconds(75));
        using var process = new Process { StartInfo = info };
        try
        {
            process.Start();
            // Both pipes are drained at the same time, before waiting for exit, so a child that
            // fills one pipe's buffer cannot stall while the other is being awaited.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var errors = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            await errors;
            var json = await output;
            return process.ExitCode != 0
                ? new("failed", "The replay decoder failed to start or read this file. Check the .NET 10 Desktop Runtime.", null)
                : JsonSerializer.Deserialize<DecodeResult>(json, JsonFiles.Format) ?? new("failed", "The decoder returned no count.", null);
        }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree, not just the decoder process.
            if (!process.HasExited) process.Kill(true);
            // If the caller cancelled, the exception propagates; otherwise the linked source
            // tripped on its own, so the 75-second limit was hit.
            cancel.ThrowIfCancellationRequested();
            return new("failed", "Replay decoding timed out.", null);
        }
        catch (Exception error) when (error is JsonException or IOException or System.ComponentModel.Win32Exception)
        {
            return new("failed", error.Message, null);
        }
    }

    public static DateTime? RecordedUtc(string path)
    {
        try
        {
            // FileShare.ReadWrite and .Delete let the replay be read while the game still has it open.
            using var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new BinaryReader(stream);
            // Any other leading value means this is not a replay this reader understands.
            if (reader.ReadUInt32() != 0x1ca2e27fu) return null;
            var version = reader.ReadUInt32();
            if (version >= 7)
            {
                // From version 7, up to 64 version entries of 20 bytes follow; 3 entries skip 60
                // bytes.
                var entries = reader.ReadInt32();
                if (entries is < 0 or > 64) return null;
                // The multiply is done in long, and the count is capped at 64, so the skip is at
                // most 1280 bytes.
                stream.Seek(entries * 20L, SeekOrigin.Current);
            }
            stream.Seek(12, SeekOrigin.Current);
            var length = reader.ReadInt32();
            // The version check runs only after these reads, so a short file fails with an
            // IOException before it is rejected.
            if (length is < -65536 or > 65536 || version < 3) return null;
            // A negative length counts two-byte units and a positive one counts bytes, and 4 more
            // bytes are skipped after it; for example, -5 skips 14 bytes and 5 skips 9.
            stream.Seek((length < 0 ? -2L * length : length) + 4L, SeekOrigin.Current);
            var time = DateTime.FromBinary(reader.ReadInt64());
            // Local times are converted to UTC. Unspecified and UTC values are only relabelled as
            // UTC, with no shift.
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; } // Invalid binary date values are not valid .NET DateTimes.
        catch (UnauthorizedAccessException) { return null; }
    }
}
