/*
 * The unchangeable outcome of a TRIM run. Ok sets Success and keeps the list of trimmed drives,
 * turning null into an empty list, while Failed leaves that list empty. Details holds extra output
 * such as script lines or an exception message.
 */
using System;
using System.Collections.Generic;

namespace WinWaste.Services;

public sealed class TrimResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
    public IReadOnlyList<string> TrimmedDrives { get; init; } = Array.Empty<string>();

    public static TrimResult Ok(string message, string details = "", IReadOnlyList<string>? trimmed = null)
        => new()
        {
            Success = true,
            Message = message,
            Details = details,
            TrimmedDrives = trimmed ?? Array.Empty<string>()
        };

    public static TrimResult Failed(string message, string details = "")
        => new() { Success = false, Message = message, Details = details };
}
