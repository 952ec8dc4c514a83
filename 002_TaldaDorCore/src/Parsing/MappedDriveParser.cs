/*
 * Combines the drives mapped in the current session with the saved (persistent) drive mappings
 * into one list, keyed by normalized drive letter. Session records are added first and decide
 * connection state. Saved records then either mark a matching letter as saved or add a new
 * disconnected entry. Records whose letter cannot be normalized are dropped, and the result comes
 * back ordered by letter.
 */
using TaldaDor.Core.Model;

namespace TaldaDor.Core.Parsing;

public sealed record SessionDriveRaw(string? Letter, string? RemotePath, bool Available, string? UserName);

/// <summary>Saved (persistent) drive.</summary>
public sealed record SavedDriveRaw(string? Letter, string? RemotePath, string? UserName);

/// <summary>Letter-keyed merge of session and saved drives.</summary>
public static class MappedDriveMerger
{
    public const string ElevatedReason = "elevated session: saved mappings only";

    public static List<MappedDrive> Merge(IEnumerable<SessionDriveRaw> session, IEnumerable<SavedDriveRaw> saved)
    {
        // Keys are always upper-case "X:" from NormalizeLetter, so this comparer only keeps the
        // sorted, letter-ordered output stable; a repeated session letter overwrites the earlier
        // entry.
        var byLetter = new SortedDictionary<string, MappedDrive>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in session)
        {
            var letter = NormalizeLetter(raw.Letter);
            if (letter == null)
            {
                continue;
            }

            byLetter[letter] = new MappedDrive
            {
                Letter = letter,
                RemotePath = raw.RemotePath,
                InSession = true,
                State = raw.Available ? "connected" : "unavailable",
                UserName = raw.UserName,
                Scope = ItemScope.User
            };
        }

        foreach (var raw in saved)
        {
            var letter = NormalizeLetter(raw.Letter);
            if (letter == null)
            {
                continue;
            }

            // When a letter is in both sources, the session values win and the saved record only
            // fills a null path or user name.
            if (byLetter.TryGetValue(letter, out var existing))
            {
                existing.Saved = true;
                existing.RemotePath ??= raw.RemotePath;
                existing.UserName ??= raw.UserName;
            }
            else
            {
                byLetter[letter] = new MappedDrive
                {
                    Letter = letter,
                    RemotePath = raw.RemotePath,
                    Saved = true,
                    State = "disconnected",
                    UserName = raw.UserName,
                    Scope = ItemScope.User
                };
            }
        }

        return byLetter.Values.ToList();
    }

    /// <summary>Accepts <c>X</c>, <c>X:</c> or <c>X:\</c>, returns <c>X:</c>.</summary>
    public static string? NormalizeLetter(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // TrimEnd removes every trailing backslash and then every trailing colon, so " z:\ "
        // becomes "z" and then "Z:", while "C:\Users" stays longer than one character and is
        // rejected.
        var value = raw.Trim().TrimEnd('\\').TrimEnd(':');
        if (value.Length != 1 || !char.IsAsciiLetter(value[0]))
        {
            return null;
        }

        return char.ToUpperInvariant(value[0]) + ":";
    }
}
