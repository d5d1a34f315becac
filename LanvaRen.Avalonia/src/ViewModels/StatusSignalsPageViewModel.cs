/*
 * Exposes the device controller's status signals for the status signals page and reports a
 * signal's colour to analytics when its colour picker closes.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanvaRen.Avalonia.Models;
using LanvaRen.Avalonia.Utils;
using Alvonix.Analytics;
using Microsoft.Extensions.DependencyInjection;

namespace LanvaRen.Avalonia.ViewModels;

public class StatusSignalsPageViewModel : ViewModelBase
{
    private readonly AnalyticsClient _analyticsClient;

    public List<StateSignal> Signals { get; }

    /// <summary>
    /// Without an analytics client here, the null-conditional calls in TrackColorPickerClosed send
    /// nothing.
    /// </summary>
    public StatusSignalsPageViewModel()
    {
        Signals = [];
    }
    
    public StatusSignalsPageViewModel(IServiceProvider serviceProvider)
    {
        _analyticsClient = serviceProvider.GetRequiredService<AnalyticsClient>();
        var deviceController = serviceProvider.GetRequiredService<DeviceController>();
        // Shares the controller's list rather than copying it.
        Signals = deviceController.Signals;
    }

    public void TrackColorPickerClosed(StateSignal stateSignal)
    {
        // The event carries the colour as hex and the signal's state name; the property update is
        // built from the same signal.
        _analyticsClient?.Send(AnalyticsEvents.StatusSignalsRoute,
            AnalyticsEvents.StatusSignalsColorChanged,
            new StatusSignalChangedDto{
                Color = AnalyticsColor.ToHex(stateSignal.Color),
                StatusSignal = stateSignal.State.ToString(),
            });
        _analyticsClient?.SendProperty(AnalyticsEvents.StatusSignalsRoute,
            SettingsPropertiesDto.FromStatusSignalColor(stateSignal)
        );
    }
}
