namespace Ixletec.Core;

/// <summary>
/// Where deleted meeting files go. The app sets <see cref="Sender"/> at start to the Windows
/// recycle bin, so a deleted meeting can be got back; without it files are deleted outright.
/// </summary>
public static class RecycleBin
{
    public static Action<string> Sender { get; set; } = File.Delete;
}
