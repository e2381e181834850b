/*
 * Location list view model for WPF that lets the user reorder location items by drag and drop. The
 * constructor applies the saved item order. DragOver accepts only a location item dragged onto
 * another one, and Drop moves the item to the target's index and stores the new order.
 */
using GongSolutions.Wpf.DragDrop;
using Geode.Core.Model;
using Geode.Core.ViewModel;
using LorroMex.Logging;
using System;
using GARRINIX.Devices;
using System.Windows;

namespace Geode.WPF.ViewModel;

public class WpfLocationInfoViewModel : LocationInfoViewModel, IDropTarget
{
    public WpfLocationInfoViewModel(System.IApplication application, IGnssReceiverHost receiverHost, AppSettings settings, IStorageManager storageManager, ILogger logger)
        : base(application, receiverHost, settings, storageManager, logger)
    {
        SortLocationItems(settings.LocationItemOrder);
    }

    public void DragOver(IDropInfo dropInfo)
    {
        if (dropInfo.Data is LocationItemViewModel sourceItem && dropInfo.TargetItem is LocationItemViewModel targetItem)
        {
            // Can only drop location items onto other location items
            dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
            dropInfo.Effects = DragDropEffects.Move;
        }
    }

    public void Drop(IDropInfo dropInfo)
    {
        var sourceItem = dropInfo.Data as LocationItemViewModel;
        var targetItem = dropInfo.TargetItem as LocationItemViewModel;

        var oldIndex = LocationItems.IndexOf(sourceItem);
        var newIndex = LocationItems.IndexOf(targetItem);

        // Moves the dragged item into the target's position; e.g. dragging index 0 onto index 2 in
        // [A,B,C] gives [B,C,A].
        LocationItems.Move(oldIndex, newIndex);
        SaveCurrentLocationItemSortOrderIds();
    }

    /// <summary>
    /// Left empty: only DragOver and Drop act on a drag.
    /// </summary>
    public void DragEnter(IDropInfo dropInfo)
    {
    }

    public void DragLeave(IDropInfo dropInfo)
    {
    }
}
