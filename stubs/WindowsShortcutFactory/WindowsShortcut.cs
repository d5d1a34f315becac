// Stand-in for the WindowsShortcutFactory package (not served here): writes a Shell Link (.lnk)
// file that holds the target path (as the link info's local base path) and the description.
using System.Text;

namespace WindowsShortcutFactory;

/// <summary>
/// A Windows shortcut to a target path, saved as a Shell Link file.
/// </summary>
public class WindowsShortcut : IDisposable
{
    private const uint HasLinkInfo = 0x2;
    private const uint HasName = 0x4;
    private const uint IsUnicode = 0x80;
    private static readonly Guid ShellLinkClsid = new("00021401-0000-0000-C000-000000000046");

    /// <summary>The path of the shortcut's target.</summary>
    public string? Path { get; set; }

    /// <summary>The shortcut's comment, shown as its tooltip.</summary>
    public string? Description { get; set; }

    /// <summary>Writes the shortcut to the given .lnk path, replacing any file there.</summary>
    public void Save(string path)
    {
        var flags = IsUnicode | (Path is null ? 0 : HasLinkInfo) | (Description is null ? 0 : HasName);

        using var writer = new BinaryWriter(File.Create(path), Encoding.Unicode);
        writer.Write(0x4Cu); // header size
        writer.Write(ShellLinkClsid.ToByteArray());
        writer.Write(flags);
        writer.Write(0u); // file attributes
        writer.Write(new byte[24]); // creation, access and write times
        writer.Write(0u); // target size
        writer.Write(0); // icon index
        writer.Write(1u); // show normal
        writer.Write(new byte[10]); // hot key and reserved fields

        if (Path is not null)
        {
            var basePath = Encoding.Default.GetBytes(Path + "\0");
            const uint headerSize = 0x1C, volumeIdSize = 0x11;
            var localBasePathOffset = headerSize + volumeIdSize;
            var suffixOffset = localBasePathOffset + (uint)basePath.Length;
            writer.Write(suffixOffset + 1); // link info size
            writer.Write(headerSize);
            writer.Write(1u); // volume id and local base path
            writer.Write(headerSize); // volume id offset
            writer.Write(localBasePathOffset);
            writer.Write(0u); // no network link
            writer.Write(suffixOffset);
            writer.Write(volumeIdSize);
            writer.Write(3u); // fixed drive
            writer.Write(0u); // drive serial number
            writer.Write(0x10u); // volume label offset
            writer.Write((byte)0); // empty volume label
            writer.Write(basePath);
            writer.Write((byte)0); // empty common path suffix
        }

        if (Description is not null)
        {
            writer.Write((ushort)Description.Length);
            writer.Write(Encoding.Unicode.GetBytes(Description));
        }

        writer.Write(0u); // terminal block
    }

    public void Dispose()
    {
    }
}
