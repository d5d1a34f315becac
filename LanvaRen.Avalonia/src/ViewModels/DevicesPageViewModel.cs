/*
 * Keeps a bindable copy of the device manager's connected devices and turns the page's remove and
 * identify commands into device manager calls, each preceded by an analytics event on the devices
 * route. The list is copied at construction and copied again whenever the manager raises
 * ConnectedDevicesChanged, so the view only sees whole snapshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanvaRen.Avalonia.Utils;
using Alvonix.Analytics;
using Alvonix.Devices;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace LanvaRen.Avalonia.ViewModels;

public partial class DevicesPageViewModel : ViewModelBase
{
    private readonly DeviceManager _deviceManager;
    private readonly AnalyticsClient _analyticsClient;

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(HasDevice))]
    private List<AlvonixHidDevice> _devices;

    public bool HasDevice
        => Devices.Count > 0;

    public DevicesPageViewModel(IServiceProvider serviceProvider)
    {
        _deviceManager = serviceProvider.GetRequiredService<DeviceManager>();
        _analyticsClient = serviceProvider.GetRequiredService<AnalyticsClient>();
        // Assigning the backing field rather than Devices raises no change notification during
        // construction.
        _devices = new List<AlvonixHidDevice>(_deviceManager.ConnectedDevices);

        _deviceManager.ConnectedDevicesChanged += DeviceManagerOnConnectedDevicesChanged;
    }

    private void DeviceManagerOnConnectedDevicesChanged(object? sender, EventArgs e)
    {
        // A new list instance lets the generated setter see a change and notify both Devices and
        // HasDevice.
        Devices = new List<AlvonixHidDevice>(_deviceManager.ConnectedDevices);
        Log.Debug("Device count: {Count}", Devices.Count);
    }

    [RelayCommand]
    private void RemoveDevice(AlvonixHidDevice device)
    {
        _analyticsClient.Send(AnalyticsEvents.DevicesRoute,
            AnalyticsEvents.DeviceRemoveClicked,
            AnalyticsEvents.DeviceData(device)
        );
        _deviceManager.DisconnectDevice(device);
    }

    [RelayCommand]
    private void IdentifyDevice(AlvonixHidDevice device)
    {
        _analyticsClient.Send(AnalyticsEvents.DevicesRoute,
            AnalyticsEvents.DeviceIdentifyClicked,
            AnalyticsEvents.DeviceData(device)
        );
        // Identification runs on the thread pool and is not awaited, so the command returns at
        // once.
        Task.Run(() => _deviceManager.IdentifyDevice(device));
    }
}
