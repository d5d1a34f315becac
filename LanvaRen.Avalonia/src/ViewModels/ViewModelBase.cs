/*
 * Common base giving each page view model ObservableObject's change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanvaRen.Avalonia.ViewModels;

public abstract class ViewModelBase : ObservableObject;
