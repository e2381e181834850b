// Stand-in for GongSolutions.WPF.DragDrop, which no served registry has: the drop-target contract
// a view model implements, the adorner it picks, and the attached properties that let an items
// control's items be dragged and dropped onto each other through that contract. Only the members
// the project uses.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropInfo
    {
        object Data { get; }

        object TargetItem { get; }

        Type DropTargetAdorner { get; set; }

        DragDropEffects Effects { get; set; }
    }

    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);

        void DragEnter(IDropInfo dropInfo);

        void DragLeave(IDropInfo dropInfo);

        void Drop(IDropInfo dropInfo);
    }

    public static class DropTargetAdorners
    {
        /// <summary>
        /// In this stub the highlight adorner is an empty class that draws nothing. In the library
        /// it renders a highlight over the target item.
        /// </summary>
        public static Type Highlight => typeof(DropTargetHighlightAdorner);
    }

    /// <summary>
    /// Marks the target item as highlighted while a drag is over it.
    /// </summary>
    public sealed class DropTargetHighlightAdorner
    {
    }

    /// <summary>
    /// IsDragSource lets an items control's item be dragged; IsDropTarget hands drags over and
    /// drops on its items to the DropHandler (or the DataContext when that is an IDropTarget).
    /// </summary>
    public static class DragDrop
    {
        private const string Format = "GongSolutions.Wpf.DragDrop";

        public static readonly DependencyProperty IsDragSourceProperty =
            DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty =
            DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));

        private static readonly DependencyProperty DragStartProperty =
            DependencyProperty.RegisterAttached("DragStart", typeof(Point?), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement element) => (bool)element.GetValue(IsDragSourceProperty);

        public static void SetIsDragSource(UIElement element, bool value) => element.SetValue(IsDragSourceProperty, value);

        public static bool GetIsDropTarget(UIElement element) => (bool)element.GetValue(IsDropTargetProperty);

        public static void SetIsDropTarget(UIElement element, bool value) => element.SetValue(IsDropTargetProperty, value);

        public static IDropTarget GetDropHandler(UIElement element) => (IDropTarget)element.GetValue(DropHandlerProperty);

        public static void SetDropHandler(UIElement element, IDropTarget value) => element.SetValue(DropHandlerProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= OnMouseDown;
            element.PreviewMouseMove -= OnMouseMove;
            if (!(bool)e.NewValue) return;
            element.PreviewMouseLeftButtonDown += OnMouseDown;
            element.PreviewMouseMove += OnMouseMove;
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.AllowDrop = (bool)e.NewValue;
            element.DragEnter -= OnDragEnter;
            element.DragOver -= OnDragOver;
            element.DragLeave -= OnDragLeave;
            element.Drop -= OnDrop;
            if (!(bool)e.NewValue) return;
            element.DragEnter += OnDragEnter;
            element.DragOver += OnDragOver;
            element.DragLeave += OnDragLeave;
            element.Drop += OnDrop;
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var element = (UIElement)sender;
            element.SetValue(DragStartProperty, ItemAt(element, e.OriginalSource) != null ? e.GetPosition(element) : (Point?)null);
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            var element = (UIElement)sender;
            var start = (Point?)element.GetValue(DragStartProperty);
            if (start == null || e.LeftButton != MouseButtonState.Pressed) return;
            var moved = e.GetPosition(element) - start.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            element.SetValue(DragStartProperty, null);
            var item = ItemAt(element, e.OriginalSource);
            if (item != null)
                System.Windows.DragDrop.DoDragDrop(element, new DataObject(Format, item), DragDropEffects.Move);
        }

        private static void OnDragEnter(object sender, DragEventArgs e) => Handle(sender, e, (target, info) => target.DragEnter(info));

        private static void OnDragOver(object sender, DragEventArgs e) => Handle(sender, e, (target, info) => target.DragOver(info));

        private static void OnDragLeave(object sender, DragEventArgs e) => Handle(sender, e, (target, info) => target.DragLeave(info));

        private static void OnDrop(object sender, DragEventArgs e) => Handle(sender, e, (target, info) => target.Drop(info));

        private static void Handle(object sender, DragEventArgs e, Action<IDropTarget, IDropInfo> action)
        {
            var element = (FrameworkElement)sender;
            // With no DropHandler and a DataContext that is not an IDropTarget, this stub ignores
            // the drag. The library then falls back to its default drop handler, which moves items
            // between the bound collections.
            var target = GetDropHandler(element) ?? element.DataContext as IDropTarget;
            if (target == null || !e.Data.GetDataPresent(Format)) return;
            var info = new DropInfo(e.Data.GetData(Format), ItemAt(element, e.OriginalSource));
            action(target, info);
            e.Effects = info.Effects;
            e.Handled = true;
        }

        /// <summary>
        /// The item of the items control whose container holds the element under the mouse.
        /// </summary>
        private static object ItemAt(UIElement control, object source)
        {
            if (!(control is ItemsControl items) || !(source is DependencyObject element)) return null;
            var container = ItemsControl.ContainerFromElement(items, element);
            return container == null ? null : items.ItemContainerGenerator.ItemFromContainer(container);
        }

        private sealed class DropInfo : IDropInfo
        {
            public DropInfo(object data, object targetItem)
            {
                Data = data;
                TargetItem = targetItem;
            }

            public object Data { get; }

            public object TargetItem { get; }

            /// <summary>
            /// Whatever a handler sets here is never read by this stub, so no adorner appears. The
            /// library shows the adorner type the handler chooses.
            /// </summary>
            public Type DropTargetAdorner { get; set; }

            public DragDropEffects Effects { get; set; } = DragDropEffects.None;
        }
    }
}
