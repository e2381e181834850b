/*
 * Declares the view contracts that hosts program against. IView exposes only a data context, and
 * IWinView adds WPF sizing, alignment, margin, visibility, focus, tag and mouse members.
 * IViewFactory hands out views by type, while IWindowView and IWinViewFactory declare no members
 * of their own.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ELBELIA.Alta.Views
{
    public interface IView
    {
        object DataContext { get; set; }
    }

    /// <summary>
    /// A WPF view as hosts drive it; every member is one a FrameworkElement already has.
    /// </summary>
    public interface IWinView : IView
    {
        event DependencyPropertyChangedEventHandler DataContextChanged;
        event DependencyPropertyChangedEventHandler IsVisibleChanged;
        event MouseButtonEventHandler MouseDown;
        event MouseButtonEventHandler MouseUp;
        object Tag { get; set; }
        double ActualWidth { get; }
        double ActualHeight { get; }
        double MinWidth { get; set; }
        double MaxWidth { get; set; }
        double MinHeight { get; set; }
        double MaxHeight { get; set; }
        bool IsFocused { get; }
        bool IsVisible { get; }
        Visibility Visibility { get; set; }
        HorizontalAlignment HorizontalAlignment { get; set; }
        VerticalAlignment VerticalAlignment { get; set; }
        Thickness Margin { get; set; }
    }

    public interface IWindowView
    {
    }

    public interface IViewFactory
    {
        /// <summary>
        /// Both overloads return the base IView, so callers cast it to IWinView or a concrete type.
        /// </summary>
        IView GetView<TOut>();

        IView GetView(Type viewType);
    }

    public interface IWinViewFactory : IViewFactory
    {
    }
}
