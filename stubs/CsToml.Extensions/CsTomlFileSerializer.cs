// Stand-in for CsToml.Extensions (not served here): reads and writes TOML files through CsTomlSerializer.
namespace CsToml.Extensions;

/// <summary>
/// Serializes values to and from TOML files.
/// </summary>
public static class CsTomlFileSerializer
{
    /// <summary>Reads the file at path and deserializes it.</summary>
    public static T Deserialize<T>(string path, CsTomlSerializerOptions? options = null)
    {
        var bytes = File.ReadAllBytes(path);
        return CsTomlSerializer.Deserialize<T>(bytes, options);
    }

    /// <summary>Serializes value and writes it over the file at path.</summary>
    public static void Serialize<T>(string path, T value, CsTomlSerializerOptions? options = null)
    {
        using var result = CsTomlSerializer.Serialize(value, options);
        File.WriteAllBytes(path, result.ByteSpan.ToArray());
    }
}
