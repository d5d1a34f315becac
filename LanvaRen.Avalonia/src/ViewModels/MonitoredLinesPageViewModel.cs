/*
 * Exposes a snapshot of the telephony client's open lines and HasLines for the monitored lines
 * page, replacing the list whenever the client raises LinesChanged.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Alvonix.Telephony;
using Microsoft.Extensions.DependencyInjection;

namespace LanvaRen.Avalonia.ViewModels;

public partial class MonitoredLinesPageViewModel : ViewModelBase
{
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(HasLines))]
    private List<TapiLine> _openLines = new();

    public bool HasLines
        => OpenLines.Count > 0;

    /// <summary>
    /// Leaves the list empty, so HasLines is false.
    /// </summary>
    public MonitoredLinesPageViewModel()
    {
        
    }
    
    public MonitoredLinesPageViewModel(IServiceProvider serviceProvider)
    {
        var tapiClient = serviceProvider.GetRequiredService<TapiClient>();
        _openLines = new List<TapiLine>(tapiClient.OpenLines);

        tapiClient.LinesChanged += TapiClientOnLinesChanged;
    }

    private void TapiClientOnLinesChanged(object? sender, EventArgs e)
    {
        if (sender is not TapiClient tapiClient)
            return;

        // A new list is assigned so the setter notifies OpenLines and HasLines.
        OpenLines = new List<TapiLine>(tapiClient.OpenLines);
    }
}
