/*
 * Sends usage telemetry to a remote HTTP endpoint and builds the anonymous device identifier
 * attached to each record. AnalyticsClient reads the hardware identifier and OS string once at
 * construction; each public send method then wraps them, with the project settings and the
 * caller's arguments, into a JSON body and posts it to its own endpoint. IdentifyHardware queries
 * WMI for processor, board, video and memory values, joins them and hashes the result. The
 * remaining DTO classes only declare JSON shapes for the payloads that callers may pass as data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Alvonix.Analytics
{
    /// <summary>
    /// Keeps no per-request state, so the three send methods can run concurrently; every field is
    /// assigned once in the constructor.
    /// </summary>
    public class AnalyticsClient
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly string _projectId;
        private readonly string _appName;
        private readonly ILogger<AnalyticsClient> _logger;
        private const string BaseUrl = "https://services.telemetry.example/data/";
        private const string AddRouteUrl = "https://services.telemetry.example/data/add/route";
        private const string AddEventUrl = "https://services.telemetry.example/data/add/event";
        private const string AddPropertyUrl = "https://services.telemetry.example/data/add/property";
        /// <summary>
        /// Computed once per client instance, so the WMI queries run only at construction and not
        /// on each send.
        /// </summary>
        private readonly string _hardwareId;
        private readonly string _deviceOs;
        /// <summary>
        /// Shared by all three send methods so every body is serialized the same way.
        /// </summary>
        private readonly JsonSerializerSettings _serializerSettings;

        public AnalyticsClient(
            IHttpClientFactory httpClientFactory,
            string projectId,
            string projectName,
            ILogger<AnalyticsClient> logger)
        {
            _httpClientFactory = httpClientFactory;
            _projectId = projectId;
            _appName = projectName;
            // A null logger becomes the no-op NullLogger, which lets every later logging call skip
            // a null check.
            _logger = logger ?? NullLogger<AnalyticsClient>.Instance;
            // Runs the WMI queries synchronously, so constructing the client can take noticeably
            // long on a slow WMI service.
            _hardwareId = IdentifyHardware.GetHardwareId();
            _deviceOs = Environment.OSVersion.VersionString;
            // Explicit JsonProperty names fix the DTO keys; the camel-case resolver mainly affects
            // members of an object passed as data. Ignoring nulls drops null members entirely, so
            // a call without data sends a body with no data key.
            _serializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        /// <summary>
        /// Posts a route visit record; failures are logged and swallowed, so callers can await it
        /// without handling exceptions.
        /// </summary>
        public async Task VisitRoute(string path, ScreenSize screenSize)
        {
            _logger.LogDebug("Visiting {Path}", path);
            // A new client from the factory per call is the normal use of IHttpClientFactory,
            // which pools the underlying handlers.
            var httpClient = _httpClientFactory.CreateClient();
            // Serialization happens before the try block, so an exception raised while building
            // the JSON reaches the caller instead of the logger.
            var jsonContent = new StringContent(
                JsonConvert.SerializeObject(
                    new AddRouteBodyDto
                    {
                        Type = "user",
                        ProjectId = _projectId,
                        RoutePath = path,
                        AppName = _appName,
                        DeviceId = _hardwareId,
                        DeviceOs = _deviceOs,
                        ScreenSize = screenSize
                    },
                    _serializerSettings),
                Encoding.UTF8,
                "application/json");

            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(AddRouteUrl),
                Content = jsonContent
            };

            // Only exceptions from sending, such as network errors or timeouts, reach the catch;
            // the response is discarded, so a non-success status code is neither read nor logged.
            try
            {
                await httpClient.SendAsync(request);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Analytics request failed");
            }
        }

        /// <summary>
        /// Same flow as VisitRoute, but the body adds the event name and an optional data object,
        /// which is serialized as nested JSON under the data key.
        /// </summary>
        public async Task SendEvent(string path, string name, ScreenSize screenSize, object? data = null)
        {
            _logger.LogDebug("Sending event {Name} on {Path}", name, path);
            var httpClient = _httpClientFactory.CreateClient();
            var jsonContent = new StringContent(
                JsonConvert.SerializeObject(
                    new AddEventBodyDto
                    {
                        Type = "user",
                        ProjectId = _projectId,
                        RoutePath = path,
                        AppName = _appName,
                        EventName = name,
                        DeviceId = _hardwareId,
                        DeviceOs = _deviceOs,
                        ScreenSize = screenSize,
                        Data = data
                    },
                    _serializerSettings),
                Encoding.UTF8,
                "application/json");

            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(AddEventUrl),
                Content = jsonContent
            };

            try
            {
                await httpClient.SendAsync(request);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Analytics request failed");
            }
        }

        /// <summary>
        /// Same flow as SendEvent without an event name; the data object carries the properties
        /// being reported.
        /// </summary>
        public async Task SendProperty(string path, ScreenSize screenSize, object? data = null)
        {
            _logger.LogDebug("Sending properties on {Path}", path);
            var httpClient = _httpClientFactory.CreateClient();
            var jsonContent = new StringContent(
                JsonConvert.SerializeObject(
                    new AddPropertyBodyDto
                    {
                        Type = "user",
                        ProjectId = _projectId,
                        RoutePath = path,
                        AppName = _appName,
                        DeviceId = _hardwareId,
                        DeviceOs = _deviceOs,
                        ScreenSize = screenSize,
                        Data = data
                    },
                    _serializerSettings),
                Encoding.UTF8,
                "application/json");

            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(AddPropertyUrl),
                Content = jsonContent
            };

            try
            {
                await httpClient.SendAsync(request);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Analytics request failed");
            }
        }
    }

    /// <summary>
    /// Serialized as a nested object under screenSize in every request body; both dimensions are
    /// ints and are passed through unchecked.
    /// </summary>
    public class ScreenSize
    {
        [JsonProperty("width", Required = Required.Always)]
        public int Width { get; set; }

        [JsonProperty("height", Required = Required.Always)]
        public int Height { get; set; }
    }

    /// <summary>
    /// Body for the route endpoint; its fields are the base set that the event and property bodies
    /// repeat.
    /// </summary>
    internal class AddRouteBodyDto
    {
        [JsonProperty("type", Required = Required.Always)]
        public string Type { get; set; }

        [JsonProperty("projectId", Required = Required.Always)]
        public string ProjectId { get; set; }

        [JsonProperty("routePath", Required = Required.Always)]
        public string RoutePath { get; set; }

        [JsonProperty("appName", Required = Required.Always)]
        public string AppName { get; set; }

        [JsonProperty("deviceId", Required = Required.Always)]
        public string DeviceId { get; set; }

        [JsonProperty("deviceOs", Required = Required.Always)]
        public string DeviceOs { get; set; }

        [JsonProperty("screenSize", Required = Required.Always)]
        public ScreenSize ScreenSize { get; set; }
    }

    /// <summary>
    /// Route body plus eventName and data; Data is typed object, so any serializable value,
    /// including one of the DTOs below, can be sent.
    /// </summary>
    internal class AddEventBodyDto
    {
        [JsonProperty("type", Required = Required.Always)]
        public string Type { get; set; }

        [JsonProperty("projectId", Required = Required.Always)]
        public string ProjectId { get; set; }

        [JsonProperty("routePath", Required = Required.Always)]
        public string RoutePath { get; set; }

        [JsonProperty("appName", Required = Required.Always)]
        public string AppName { get; set; }

        [JsonProperty("eventName", Required = Required.Always)]
        public string EventName { get; set; }

        [JsonProperty("deviceId", Required = Required.Always)]
        public string DeviceId { get; set; }

        [JsonProperty("deviceOs", Required = Required.Always)]
        public string DeviceOs { get; set; }

        [JsonProperty("screenSize", Required = Required.Always)]
        public ScreenSize ScreenSize { get; set; }

        [JsonProperty("data", Required = Required.Always)]
        public object? Data { get; set; }
    }

    /// <summary>
    /// Event body without eventName; otherwise the keys match AddEventBodyDto one for one.
    /// </summary>
    internal class AddPropertyBodyDto
    {
        [JsonProperty("type", Required = Required.Always)]
        public string Type { get; set; }

        [JsonProperty("projectId", Required = Required.Always)]
        public string ProjectId { get; set; }

        [JsonProperty("routePath", Required = Required.Always)]
        public string RoutePath { get; set; }

        [JsonProperty("appName", Required = Required.Always)]
        public string AppName { get; set; }

        [JsonProperty("deviceId", Required = Required.Always)]
        public string DeviceId { get; set; }

        [JsonProperty("deviceOs", Required = Required.Always)]
        public string DeviceOs { get; set; }

        [JsonProperty("screenSize", Required = Required.Always)]
        public ScreenSize ScreenSize { get; set; }

        [JsonProperty("data", Required = Required.Always)]
        public object? Data { get; set; }
    }

    /// <summary>
    /// Its keys use hyphenated names, unlike the camelCase keys of the request bodies above.
    /// </summary>
    internal class AppInitializedDto
    {
        [JsonProperty("windows-app-version", Required = Required.Always)]
        public string WindowsAppVersion { get; set; }

        [JsonProperty("windows-os-version", Required = Required.Always)]
        public string WindowsOsVersion { get; set; }

        [JsonProperty("windows-direct-link-version", Required = Required.Always)]
        public bool WindowsDirectLinkVersion { get; set; }
    }

    internal class SolidColorChangedDto
    {
        [JsonProperty("color", Required = Required.Always)]
        public string Color { get; set; }
    }

    internal class PatternPlayedDto
    {
        [JsonProperty("pattern-name", Required = Required.Always)]
        public string PatternName { get; set; }
    }

    internal class BrightnessChangedDto
    {
        [JsonProperty("brightness", Required = Required.Always)]
        public int Brightness { get; set; }
    }

    internal class BusytagDisplayBrightnessChangedDto
    {
        [JsonProperty("busytag-display-brightness", Required = Required.Always)]
        public int DisplayBrightness { get; set; }
    }

    /// <summary>
    /// DisallowNull lets each key be absent but not null when read; on output the client's
    /// null-ignoring settings drop any flag left null, so only flags that were set appear.
    /// </summary>
    internal class DeviceUsageDto
    {
        [JsonProperty("has-flag-device", Required = Required.DisallowNull)]
        public bool? HasFlag { get; set; }

        [JsonProperty("has-flag-two-device", Required = Required.DisallowNull)]
        public bool? HasFlagTwo { get; set; }

        [JsonProperty("has-orb-device", Required = Required.DisallowNull)]
        public bool? HasOrb { get; set; }

        [JsonProperty("has-colorblind-device", Required = Required.DisallowNull)]
        public bool? HasColorblind { get; set; }

        [JsonProperty("has-busytag-device", Required = Required.DisallowNull)]
        public bool? HasBusyTag { get; set; }

        [JsonProperty("has-bluetooth-device", Required = Required.DisallowNull)]
        public bool? HasBluetooth { get; set; }

        [JsonProperty("has-dongle-device", Required = Required.DisallowNull)]
        public bool? HasDongle { get; set; }

        [JsonProperty("has-new-dongle-device", Required = Required.DisallowNull)]
        public bool? HasNewDongle { get; set; }

        [JsonProperty("has-touch-smart-button-device", Required = Required.DisallowNull)]
        public bool? HasTouchSmartButton { get; set; }

        [JsonProperty("has-push-smart-button-device", Required = Required.DisallowNull)]
        public bool? HasPushSmartButton { get; set; }

        [JsonProperty("has-mute-button-device", Required = Required.DisallowNull)]
        public bool? HasMuteButton { get; set; }
    }

    /// <summary>
    /// DisallowNull has little effect on a non-nullable int, which always serializes, defaulting to
    /// 0.
    /// </summary>
    internal class UnrecognizedDeviceDto
    {
        [JsonProperty("device-id", Required = Required.DisallowNull)]
        public int DeviceId { get; set; }
    }

    internal class BluetoothUsageDto
    {
        [JsonProperty("bluetooth-capable", Required = Required.Always)]
        public bool BluetoothCapable { get; set; }
    }

    internal class SessionInformationDto
    {
        [JsonProperty("average-session-length", Required = Required.Always)]
        public string AverageSessionLength { get; set; }
    }

    /// <summary>
    /// Static, so the same identifier is rebuilt from WMI on each call rather than cached here.
    /// </summary>
    public static class IdentifyHardware
    {
        /// <summary>
        /// Every part falls back to "Unknown", so this always returns a hash; for example a board
        /// with no serial gives "cpu-Unknown-gpu-ram" before hashing, which still yields a stable
        /// value for that machine.
        /// </summary>
        public static string GetHardwareId()
        {
            var cpuSerial = GetCpuId();
            var motherboardSerial = GetMotherboardId();
            var gpuSerial = GetGpuId();
            var ramSerial = GetRamId();

            // The dash separator is fixed, so changing the order or format of the parts changes
            // every device's identifier.
            var hardwareId = $"{cpuSerial}-{motherboardSerial}-{gpuSerial}-{ramSerial}";
            // Hashing keeps raw serial numbers out of the payload and gives a fixed-length value
            // regardless of how many parts were found.
            return HashString(hardwareId);
        }

        private static string GetCpuId()
        {
            return GetWmiProperty("Win32_Processor", "ProcessorId");
        }

        private static string GetMotherboardId()
        {
            return GetWmiProperty("Win32_BaseBoard", "SerialNumber");
        }

        private static string GetGpuId()
        {
            // Uses the adapter name rather than a serial, so this part is the same for any
            // machines with the same video hardware; aggregation joins every adapter's name.
            return GetWmiProperty("Win32_VideoController", "Name", true);
        }

        private static string GetRamId()
        {
            // Aggregated because a machine usually has several memory modules; two modules with
            // serials A1 and B2 yield "A1/B2".
            return GetWmiProperty("Win32_PhysicalMemory", "SerialNumber", true);
        }

        /// <summary>
        /// Returns the first non-null value when aggregate is false, or all non-null values joined
        /// by "/" in enumeration order when it is true; no results, only null values, or any WMI
        /// error all yield "Unknown".
        /// </summary>
        private static string GetWmiProperty(string wmiClass, string wmiProperty, bool aggregate = false)
        {
            try
            {
                // The WQL is built by interpolation from the fixed class and property names passed
                // by the callers above.
                using var searcher = new ManagementObjectSearcher($"select {wmiProperty} from {wmiClass}");
                using var results = searcher.Get();
                var identifiers = new List<string>();
                foreach (var managementObject in results)
                {
                    // Disposes each object at the end of its iteration, including when the early
                    // return below leaves the loop.
                    using var _ = managementObject;
                    var value = managementObject[wmiProperty]?.ToString();
                    if (value != null)
                    {
                        // In non-aggregate mode the first non-null value wins, so later instances,
                        // such as a second processor, are ignored.
                        if (!aggregate)
                        {
                            return value;
                        }
                        identifiers.Add(value);
                    }
                }
                // Join order follows WMI enumeration order, so the identifier stays stable only
                // while that order does.
                return identifiers.Count == 0 ? "Unknown" : string.Join("/", identifiers);
            }
            catch
            {
                // The bare catch also covers platforms where WMI is unavailable, so the identifier
                // degrades to hashed "Unknown" parts instead of failing the constructor.
                return "Unknown";
            }
        }

        /// <summary>
        /// Returns the Base64 text of a SHA-256 digest: 32 bytes encode to a 44-character string
        /// ending in one "=".
        /// </summary>
        private static string HashString(string input)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hashBytes = System.Security.Cryptography.SHA256.HashData(bytes);
                // Base64 rather than hex keeps the value shorter, 44 characters instead of 64.
                return Convert.ToBase64String(hashBytes);
            }
            catch
            {
                // On failure this returns the literal "Unknown" unhashed, so it can be told apart
                // from any real 44-character hash.
                return "Unknown";
            }
        }
    }
}
