using CommunityToolkit.Mvvm.ComponentModel;

namespace PigeonChat.ViewModels;

/// <summary>基类收敛到 CommunityToolkit.Mvvm.ObservableObject。</summary>
public abstract class ViewModelBase : ObservableObject
{
}
