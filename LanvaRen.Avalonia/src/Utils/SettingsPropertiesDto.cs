using LanvaRen.Avalonia.Models;
using LanvaRen.Settings;
using Alvonix.Telephony;
using Newtonsoft.Json;

namespace LanvaRen.Avalonia.Utils
{
    /// <summary>Analytics payload capturing application settings: startup, tray behavior, and per-call-state color/behaviour configuration.</summary>
    internal class SettingsPropertiesDto
    {
        /// <summary>Whether the app starts with Windows.</summary>
        [JsonProperty("start-with-windows", Required = Required.DisallowNull)]
        public bool? StartWithWindows { get; set; }
        
        /// <summary>Whether the app starts minimized.</summary>
        [JsonProperty("start-minimized", Required = Required.DisallowNull)]
        public bool? StartMinimized { get; set; }
        
        /// <summary>Whether the app minimizes to the system tray.</summary>
        [JsonProperty("minimize-to-tray", Required = Required.DisallowNull)]
        public bool? MinimizeToTray { get; set; }
        
        /// <summary>Whether the app closes to the system tray.</summary>
        [JsonProperty("close-to-tray", Required = Required.DisallowNull)]
        public bool? CloseToTray { get; set; }
        
        /// <summary>Hex color for the Idle state.</summary>
        [JsonProperty("idle-color", Required = Required.DisallowNull)]
        public string IdleColor { get; set; }
        
        /// <summary>Behavior key for the Idle state.</summary>
        [JsonProperty("idle-behaviour", Required = Required.DisallowNull)]
        public string IdleBehaviour { get; set; }
        
        /// <summary>Hex color for the Incoming state.</summary>
        [JsonProperty("incoming-color", Required = Required.DisallowNull)]
        public string IncomingColor { get; set; }
        
        /// <summary>Behavior key for the Incoming state.</summary>
        [JsonProperty("incoming-behaviour", Required = Required.DisallowNull)]
        public string IncomingBehaviour { get; set; }
        
        /// <summary>Hex color for the Ringing state.</summary>
        [JsonProperty("ringing-color", Required = Required.DisallowNull)]
        public string RingingColor { get; set; }
        
        /// <summary>Behavior key for the Ringing state.</summary>
        [JsonProperty("ringing-behaviour", Required = Required.DisallowNull)]
        public string RingingBehaviour { get; set; }
        
        /// <summary>Hex color for the InACall state.</summary>
        [JsonProperty("in-a-call-color", Required = Required.DisallowNull)]
        public string InACallColor { get; set; }
        
        /// <summary>Behavior key for the InACall state.</summary>
        [JsonProperty("in-a-call-behaviour", Required = Required.DisallowNull)]
        public string InACallBehaviour { get; set; }
        
        /// <summary>Hex color for the Missed state.</summary>
        [JsonProperty("missed-color", Required = Required.DisallowNull)]
        public string MissedColor { get; set; }
        
        /// <summary>Behavior key for the Missed state.</summary>
        [JsonProperty("missed-behaviour", Required = Required.DisallowNull)]
        public string MissedBehaviour { get; set; }

        /// <summary>Creates a full settings DTO from the current application config document and Windows startup state.</summary>
        public static SettingsPropertiesDto FromConfig(ConfigDocument configDocument, bool startWithWindows)
        {
            // StartWithWindows comes from the caller, not from the config document.
            var dto = new SettingsPropertiesDto
            {
                StartWithWindows = startWithWindows,
                StartMinimized = configDocument.StartMinimized,
                MinimizeToTray = configDocument.MinimizeToTray,
                CloseToTray = configDocument.CloseToTray,
            };
            
            // If several entries share a state, the last non-null color and the last non-null
            // behaviour for that state win. States with no entry keep null fields.
            foreach (var item in configDocument.StateSignals)
            {
                // Colors are normalized to #RRGGBB, which drops alpha: "#80FF0000" becomes
                // "#FF0000". Strings that fail to parse are sent unchanged.
                dto.SetStatusSignal(item.State, AnalyticsColor.ToHex(item.Color), item.SignalBehaviourMode);
            }
            
            return dto;
        }

        /// <summary>Creates a settings DTO for a status signal color change.</summary>
        public static SettingsPropertiesDto FromStatusSignalColor(StateSignal stateSignal)
        {
            // Only this state's color is filled. Every other field, including all behaviours and
            // the startup flags, stays null, so the payload carries only the changed value.
            var dto = new SettingsPropertiesDto();
            
            dto.SetStatusSignal(stateSignal.State, AnalyticsColor.ToHex(stateSignal.Color));
            
            return dto;
        }

        /// <summary>Creates a settings DTO for a status signal behaviour change.</summary>
        public static SettingsPropertiesDto FromStatusSignalBehaviour(StateSignal stateSignal)
        {
            // Color is passed as null so only the behaviour field is set. The mode's Value is sent
            // as its key, and a null SignalBehaviourMode throws here.
            var dto = new SettingsPropertiesDto();
            
            dto.SetStatusSignal(stateSignal.State, null, stateSignal.SignalBehaviourMode.Value);
            
            return dto;
        }

        /// <summary>
        /// A null color or behaviour leaves the existing field unchanged, so one half of a pair can
        /// be updated alone. A state outside the five cases is ignored.
        /// </summary>
        private void SetStatusSignal(TapiState state, string color = null, string behaviour = null)
        {
            switch (state)
            {
                case TapiState.Idle:
                    IdleColor = color ?? IdleColor;
                    IdleBehaviour = behaviour ?? IdleBehaviour;
                    break;
                case TapiState.Incoming:
                    IncomingColor = color ?? IncomingColor;
                    IncomingBehaviour = behaviour ?? IncomingBehaviour;
                    break;
                case TapiState.Ringing:
                    RingingColor = color ?? RingingColor;
                    RingingBehaviour = behaviour ?? RingingBehaviour;
                    break;
                case TapiState.InACall:
                    InACallColor = color ?? InACallColor;
                    InACallBehaviour = behaviour ?? InACallBehaviour;
                    break;
                case TapiState.Missed:
                    MissedColor = color ?? MissedColor;
                    MissedBehaviour = behaviour ?? MissedBehaviour;
                    break;
            }
        }
    }
}
