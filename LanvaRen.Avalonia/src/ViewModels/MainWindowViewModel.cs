/*
 * Builds the navigation items, resolves one view model per page from the service provider, and
 * swaps CurrentPage as the selected item changes. Each nav item's tag maps to one page in
 * SetPageFromTag, and a route visit ("/" plus the tag) goes to analytics only when the page
 * actually changes. HasLines and TapiState mirror the telephony client's open-line presence and
 * state, refreshed from its LinesChanged and StateChanged events.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using LanvaRen.Avalonia.Utils;
using Alvonix.Analytics;
using Alvonix.Telephony;
using Microsoft.Extensions.DependencyInjection;

namespace LanvaRen.Avalonia.ViewModels;

/// <summary>
/// Immutable description of one navigation entry; Tag is the key SetPageFromTag matches and also
/// forms the analytics route.
/// </summary>
public sealed class NavItem
{
    public string Title { get; }
    public string Tag { get; }
    public string IconSource { get; }

    public NavItem(string title, string tag, string iconSource)
    {
        Title = title;
        Tag = tag;
        IconSource = iconSource;
    }
}

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly AnalyticsClient _analyticsClient;
    public List<NavItem> NavItems { get; }
    public List<NavItem> FooterNavItems { get; }
    private readonly DevicesPageViewModel _devicesPageViewModel;
    private readonly MonitoredLinesPageViewModel _monitoredLinesPage;
    private readonly StatusSignalsPageViewModel _statusSignalsPage;
    private readonly SettingsPageViewModel _settingsPage;

    [ObservableProperty]
    private object _selectedNavItem;

    [ObservableProperty]
    private object? _currentPage;

    [ObservableProperty]
    private bool _hasLines;
    [ObservableProperty]
    private TapiState _tapiState;

    public MainWindowViewModel(IServiceProvider serviceProvider)
    {
        // The first item here becomes the start page chosen below.
        NavItems =
        [
            new NavItem(
                title: "Monitored Lines",
                tag: "monitored-lines",
                iconSource: "avares://LanvaRen.Avalonia/Assets/Svgs/headset.svg"),
            new NavItem(
                title: "Devices",
                tag: "devices",
                iconSource: "avares://LanvaRen.Avalonia/Assets/Svgs/flag-outline.svg"),
        ];
        FooterNavItems =
        [
            new NavItem(
                title: "Status Signals",
                tag: "status-signals",
                iconSource: "avares://LanvaRen.Avalonia/Assets/Svgs/swatch-book.svg"),
            new NavItem(
                title: "Settings",
                tag: "settings",
                iconSource: "avares://LanvaRen.Avalonia/Assets/Svgs/settings.svg"),
        ];
        _analyticsClient = serviceProvider.GetRequiredService<AnalyticsClient>();
        
        var tapiClient = serviceProvider.GetRequiredService<TapiClient>();
        _settingsPage = serviceProvider.GetRequiredService<SettingsPageViewModel>();
        _monitoredLinesPage = serviceProvider.GetRequiredService<MonitoredLinesPageViewModel>();
        _statusSignalsPage = serviceProvider.GetRequiredService<StatusSignalsPageViewModel>();
        _devicesPageViewModel = serviceProvider.GetRequiredService<DevicesPageViewModel>();
        
        // Set through the field so OnSelectedNavItemChanged does not run; the page switch and
        // route visit for the start item are done by hand just after.
        _selectedNavItem = NavItems[0];
        SetPageFromTag(NavItems[0].Tag);
        
        // In the designer no analytics visit is sent.
        if (!Design.IsDesignMode)
            _analyticsClient.VisitRoute("/" + NavItems[0].Tag, AnalyticsExtensions.GetScreenSize()).Forget();

        _hasLines = tapiClient.OpenLines.Count > 0;
        _tapiState = tapiClient.State;
        
        tapiClient.LinesChanged += TapiClientOnLinesChanged;
        tapiClient.StateChanged += TapiClientOnStateChanged;
    }

    private bool SetPageFromTag(string tag)
    {
        // Unknown tags give null, which clears the page.
        object? next = tag switch
        {
            "settings" => _settingsPage,
            "monitored-lines" => _monitoredLinesPage,
            "status-signals" => _statusSignalsPage,
            "devices" => _devicesPageViewModel,
            _ => null
        };

        // Returns false when the page would not change, e.g. an unknown tag while no page is
        // shown, so callers can skip the route visit.
        if (next == CurrentPage)
            return false;

        CurrentPage = next;
        return true;
    }

    private void TapiClientOnLinesChanged(object? sender, EventArgs e)
    {
        if (sender is not TapiClient tapiClient)
            return;

        HasLines = tapiClient.OpenLines.Count > 0;
    }

    private void TapiClientOnStateChanged(object? sender, TapiState e)
    {
        if (sender is not TapiClient tapiClient)
            return;
        
        // Reads State from the client rather than from the event argument.
        TapiState = tapiClient.State;
    }
    
    partial void OnSelectedNavItemChanged(object? value)
    {
        // SelectedNavItem is typed object, so any other value is ignored.
        if (value is not NavItem  navItem)
            return;
        
        if (!SetPageFromTag(navItem.Tag))
            return;

        // Example: choosing the Devices item shows the devices page and visits "/devices".
        _analyticsClient.VisitRoute("/" + navItem.Tag, AnalyticsExtensions.GetScreenSize()).Forget();
    }
}
