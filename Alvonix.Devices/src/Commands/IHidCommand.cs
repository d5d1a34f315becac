namespace Alvonix.Devices.Commands;

/// <summary>
/// An abstraction interface for creating an IHidCommand.
/// </summary>
public interface IHidCommand
{
    /// <summary>
    /// Creates a byte array of a command specific for Alvonix devices.
    /// </summary>
    /// <returns>A byte array containing a Alvonix command and its parameters.</returns>
    byte[] Create();
}
