using LanvaRen.Avalonia.Utils;
using Alvonix.Telephony;
using Newtonsoft.Json;

namespace LanvaRen.Avalonia.Utils
{
    /// <summary>Analytics payload for a single TAPI line.</summary>
    internal class TapiLineDto
    {
        /// <summary>TAPI device ID assigned by the system.</summary>
        [JsonProperty("device-id", Required = Required.Always)]
        public uint DeviceId { get; set; }

        /// <summary>Display name of the phone line.</summary>
        [JsonProperty("name", Required = Required.Always)]
        public string Name { get; set; }

        /// <summary>Negotiated TAPI version string, or null if not yet negotiated.</summary>
        [JsonProperty("negotiated-version", Required = Required.DisallowNull)]
        public string NegotiatedVersion { get; set; }

        /// <summary>Creates a DTO from a TapiLine instance.</summary>
        public static TapiLineDto FromLine(TapiLine line)
        {
            return new TapiLineDto
            {
                DeviceId = line.DeviceId,
                Name = line.Name.TrimEnd('\0'),
                NegotiatedVersion = line.NegotiatedVersion?.ToString()
            };
        }
    }
}
