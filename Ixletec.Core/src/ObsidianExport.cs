using System.Security.Cryptography;
using System.Text;

namespace Ixletec.Core;

/// <summary>
/// Files a meeting's notes in the user's Obsidian vault, as letter › customer › date and title:
/// <c>s/Schwarz/15.10 Kickoff.md</c>. What was filed, where, and the digest of what was written
/// go into the meeting's <see cref="ObsidianFiling"/>, so a later sync rewrites the same note and
/// leaves one alone that was edited in Obsidian since.
/// </summary>
public static class ObsidianExport
{
    public abstract record Outcome
    {
        public sealed record Filed(string Path) : Outcome;
        public sealed record Skipped(string Reason) : Outcome;
    }

    /// <summary>The customers already in the vault folder: the folders under its letter folders.</summary>
    public static List<string> Customers(string root) =>
        CustomerFolders(root).Select(d => Path.GetFileName(d)).Order(StringComparer.CurrentCultureIgnoreCase).ToList();

    private static IEnumerable<string> CustomerFolders(string root) =>
        !Directory.Exists(root) ? []
            : Directory.GetDirectories(root).Where(d => Path.GetFileName(d).Length == 1).SelectMany(Directory.GetDirectories);

    /// <summary>
    /// Where the note goes; null without a customer. A customer folder that exists is used, whatever
    /// its spelling; one that does not goes under the lower-case first letter.
    /// </summary>
    public static string? Destination(string root, string customer, string title, DateTimeOffset startedAt)
    {
        var name = Clean(customer);
        if (name.Length == 0) return null;
        var folder = CustomerFolders(root).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.CurrentCultureIgnoreCase))
            ?? Path.Combine(root, char.IsLetter(name[0]) ? char.ToLowerInvariant(name[0]).ToString() : "#", name);
        return Path.Combine(folder, MeetingExport.FileName($"{startedAt.LocalDateTime:dd.MM} {title}", MeetingExport.Format.Markdown));
    }

    /// <summary>
    /// Writes the meeting's note under its customer: the one given, else the one it was filed
    /// under before, else the one customer of the vault its title names. A meeting skipped for
    /// filing, or a note edited in Obsidian since it was written, is left alone unless
    /// <paramref name="force"/> is set, as it is when the user files by hand.
    /// </summary>
    public static Outcome Sync(MeetingTranscript transcript, ObsidianFiling filing, string root,
        bool includeTranscript, string? customer = null, bool force = false)
    {
        if (filing.Skipped && !force) return new Outcome.Skipped("the meeting is not to be filed");
        var known = Customers(root).Where(c => transcript.Title.Contains(c, StringComparison.CurrentCultureIgnoreCase)).ToList();
        customer = customer?.Trim() is { Length: > 0 } given ? given
            : filing.Customer ?? (known.Count == 1 ? known[0] : null);
        if (Destination(root, customer ?? "", transcript.Title, transcript.StartedAt) is not { } path)
            return new Outcome.Skipped("no customer to file it under");
        // Another meeting's note already stands there: this one takes its start time in its name.
        if (File.Exists(path) && !string.Equals(filing.Path, path, StringComparison.OrdinalIgnoreCase))
            path = Path.Combine(Path.GetDirectoryName(path)!, MeetingExport.FileName(
                $"{transcript.StartedAt.LocalDateTime:dd.MM HH.mm} {transcript.Title}", MeetingExport.Format.Markdown));

        var note = MeetingExport.Markdown(MeetingExport.For(transcript, includeTranscript));
        var digest = Digest(note);
        try
        {
            var edited = filing.Path is { } before && File.Exists(before) && Digest(File.ReadAllText(before)) != filing.Digest;
            if (edited && !force) return new Outcome.Skipped("the note was edited in Obsidian since it was filed");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, note);
            // A renamed meeting or another customer moves the note rather than copying it; an
            // edited note stays where it is.
            if (!edited && filing.Path is { } old && !string.Equals(old, path, StringComparison.OrdinalIgnoreCase) && File.Exists(old)) File.Delete(old);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new Outcome.Skipped(e.Message);
        }
        filing.Customer = customer;
        filing.Path = path;
        filing.Digest = digest;
        filing.Skipped = false;
        return new Outcome.Filed(path);
    }

    private static string Digest(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>A customer name fit for a folder: characters Windows rejects become spaces.</summary>
    private static string Clean(string name) =>
        string.Join(" ", name.Split(Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToArray(),
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Trim('.', ' ');
}
