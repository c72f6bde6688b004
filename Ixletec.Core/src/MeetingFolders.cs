namespace Ixletec.Core;

/// <summary>
/// The user's folders for meetings. A meeting is in the folder it was moved to; one never moved
/// goes to the folder named like the customer its notes were filed under in Obsidian, if there is
/// one. Names are unique, ignoring case.
/// </summary>
public sealed class MeetingFolders
{
    public sealed class Folder
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Name { get; set; } = "";
    }

    public List<Folder> Folders { get; init; } = new();

    /// <summary>Meeting id → the folder it was moved to; null means it was taken out of any folder.</summary>
    public Dictionary<string, Guid?> Moved { get; init; } = new();

    /// <summary>The folders in display order: by name.</summary>
    public IEnumerable<Folder> Ordered => Folders.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase);

    public Folder? FolderFor(string meetingId, string? customer)
    {
        if (Moved.TryGetValue(meetingId, out var id))
            return Folders.FirstOrDefault(f => f.Id == id);
        return customer is null ? null : Named(customer);
    }

    /// <summary>A new folder, or null when the name is blank or already taken.</summary>
    public Folder? Create(string name)
    {
        name = name.Trim();
        if (name.Length == 0 || Named(name) is not null) return null;
        var folder = new Folder { Name = name };
        Folders.Add(folder);
        return folder;
    }

    /// <summary>Files the meeting in the folder; null takes it out of its folder.</summary>
    public void Move(string meetingId, Guid? folderId) => Moved[meetingId] = folderId;

    /// <summary>False when the name is blank or another folder has it.</summary>
    public bool Rename(Guid id, string name)
    {
        name = name.Trim();
        var folder = Folders.FirstOrDefault(f => f.Id == id);
        if (folder is null || name.Length == 0 || Named(name) is { } other && other.Id != id) return false;
        folder.Name = name;
        return true;
    }

    /// <summary>Removes the folder; its meetings become unfiled.</summary>
    public void Delete(Guid id)
    {
        Folders.RemoveAll(f => f.Id == id);
        foreach (var meeting in Moved.Where(m => m.Value == id).Select(m => m.Key).ToList())
            Moved[meeting] = null;
    }

    /// <summary>Drops what is known of a deleted meeting.</summary>
    public void Forget(string meetingId) => Moved.Remove(meetingId);

    private Folder? Named(string name) =>
        Folders.FirstOrDefault(f => string.Equals(f.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase));
}
