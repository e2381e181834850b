// Stand-in for GongSolutions.WPF.DragDrop, which no served registry has: the drop-target contract
// a view model implements, and the adorner it picks. Only the members the project calls.
using System;
using System.Windows;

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
        public static Type Highlight => typeof(DropTargetHighlightAdorner);
    }

    /// <summary>
    /// Marks the target item as highlighted while a drag is over it.
    /// </summary>
    public sealed class DropTargetHighlightAdorner
    {
    }
}
