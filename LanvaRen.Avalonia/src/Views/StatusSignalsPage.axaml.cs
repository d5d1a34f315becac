/*
 * Finds the flyout inside each color picker's drop-down button once its template is applied, maps
 * the flyout to its picker and subscribes to its open and close events. Opening records the
 * picker's current color, and closing removes that record. If the color changed and the page and
 * picker hold the expected data contexts, closing also tells the page view model which signal's
 * picker closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.VisualTree;

using LanvaRen.Avalonia.ViewModels;
using LanvaRen.Avalonia.Models;

namespace LanvaRen.Avalonia.Views;

public partial class StatusSignalsPage : UserControl
{
    private readonly Dictionary<FlyoutBase, global::Avalonia.Controls.ColorPicker> _colorPickerFlyouts = new();
    private readonly Dictionary<global::Avalonia.Controls.ColorPicker, Color> _openedColorPickerColors = new();

    public StatusSignalsPage()
    {
        this.InitializeComponent();
    }

    private void ColorPicker_OnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        if (sender is not global::Avalonia.Controls.ColorPicker colorPicker)
            return;

        var dropDownButton = colorPicker
            .GetVisualDescendants()
            .OfType<global::Avalonia.Controls.DropDownButton>()
            .FirstOrDefault();

        // The ContainsKey check stops a reapplied template from subscribing the same flyout's
        // handlers twice.
        if (dropDownButton?.Flyout is not { } flyout || _colorPickerFlyouts.ContainsKey(flyout))
            return;

        _colorPickerFlyouts[flyout] = colorPicker;

        flyout.Opened += ColorPickerFlyout_OnOpened;
        flyout.Closed += ColorPickerFlyout_OnClosed;
    }

    private void ColorPickerFlyout_OnOpened(object? sender, EventArgs e)
    {
        if (sender is not FlyoutBase flyout ||
            !_colorPickerFlyouts.TryGetValue(flyout, out var colorPicker))
            return;

        // Overwrites any earlier snapshot, so only the color at the latest opening is compared.
        _openedColorPickerColors[colorPicker] = colorPicker.Color;
    }

    private void ColorPickerFlyout_OnClosed(object? sender, EventArgs e)
    {
        if (sender is not FlyoutBase flyout ||
            !_colorPickerFlyouts.TryGetValue(flyout, out var colorPicker))
            return;

        // Remove clears the snapshot even when nothing is reported, so a close with no matching
        // open reports nothing.
        if (_openedColorPickerColors.Remove(colorPicker, out var openedColor) &&
            openedColor != colorPicker.Color &&
            DataContext is StatusSignalsPageViewModel vm &&
            colorPicker.DataContext is StateSignal signal)
        {
            vm.TrackColorPickerClosed(signal);
        }
    }
}
