using Newtonsoft.Json;

namespace LanvaRen.Avalonia.Utils
{
    /// <summary>Analytics event DTO for a change to a specific status signal.</summary>
    internal class StatusSignalChangedDto
    {
        /// <summary>Hex color string of the updated signal.</summary>
        [JsonProperty("color", Required = Required.DisallowNull)]
        public string Color { get; set; }
        
        /// <summary>State name of the updated signal.</summary>
        [JsonProperty("status-signal", Required = Required.DisallowNull)]
        public string StatusSignal { get; set; }
        
        /// <summary>Behavior mode string of the updated signal.</summary>
        [JsonProperty("behaviour-key", Required = Required.DisallowNull)]
        public string BehaviourKey { get; set; }
        
        /// <summary>Signal key of the updated signal.</summary>
        [JsonProperty("signal-key", Required = Required.DisallowNull)]
        public string SignalKey { get; set; }
    }
}
