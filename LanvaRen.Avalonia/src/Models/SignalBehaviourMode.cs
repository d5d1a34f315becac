/*
 * SmartEnum of the four LED signal behaviours. The lowercase Value string is what configuration
 * stores and what FromValue looks up, and List enumerates the instances.
 */
using Ardalis.SmartEnum;

namespace LanvaRen.Avalonia.Models;

public class SignalBehaviourMode: SmartEnum<SignalBehaviourMode, string>
{
    public SignalBehaviourMode(string name, string value) : base(name, value)
    {
    }

    public static SignalBehaviourMode Solid = new("Solid", "solid");

    public static SignalBehaviourMode Flashing = new("Flashing", "flashing");

    public static SignalBehaviourMode Fading = new("Fading", "fading");

    public static SignalBehaviourMode Special  = new("Special", "special");
}
