using System.Collections.Generic;
using LanvaRen.Avalonia.Utils;
using Newtonsoft.Json;

namespace LanvaRen.Avalonia.Utils
{
    /// <summary>Analytics payload for when the list of monitored TAPI lines changes.</summary>
    internal class TapiLinesChangedDto
    {
        /// <summary>Number of open TAPI lines after the change.</summary>
        [JsonProperty("open-line-count", Required = Required.Always)]
        public int OpenLineCount { get; set; }

        /// <summary>List of currently open TAPI lines.</summary>
        [JsonProperty("lines", Required = Required.Always)]
        public List<TapiLineDto> Lines { get; set; } = new();
    }
}
