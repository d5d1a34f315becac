using Newtonsoft.Json;

namespace LanvaRen.Avalonia.Utils
{
    /// <summary>Analytics payload for when status signal color or behaviour changes.</summary>
    internal class TapiColorChangedDto
    {
        /// <summary>TAPI call state as a string.</summary>
        [JsonProperty("tapi-state", Required = Required.Always)]
        public string TapiState { get; set; }

        /// <summary>Hex color string of the new color.</summary>
        [JsonProperty("color", Required = Required.Always)]
        public string Color { get; set; }

        /// <summary>Behavior mode string of the new behaviour.</summary>
        [JsonProperty("behaviour-key", Required = Required.Always)]
        public string BehaviourKey { get; set; }
    }
}
