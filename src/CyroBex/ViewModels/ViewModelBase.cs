/*
 * Common base giving view models ObservableObject's property-changed notification support.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyroBex.ViewModels;

public abstract class ViewModelBase : ObservableObject;
