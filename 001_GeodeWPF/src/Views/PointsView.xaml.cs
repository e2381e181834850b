/*
 * Code-behind for the waypoint list. It manages multi-selection of the view model's ScreenGeometry
 * items and a menu with delete, export, select-all and cancel actions. Every method that changes
 * the selection ends with UpdateDrawerVisibility, so the menu is shown only while an item is
 * selected. Adding a waypoint takes the receiver's current position, runs the view model's mark
 * command, then optionally names the newest item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Geode.Core.Model;
using Geode.Core.ViewModel;
using ELBELIA.Alta.Views.Controls;
using LorroMex.Core.IO;
using GARRINIX.Positioning;
using Mvvm.Core.Notification;

namespace Geode.WPF.Views
{
	public partial class PointsView
	{
		private readonly ILocations _locations;

		public PointsView()
		{
			// Resolved before InitializeComponent; used only for the export folder.
			_locations = App.Ioc.Get<ILocations>();
			InitializeComponent();

			MultiSelectMenu.ItemsSource = new List<MenuItem>
			{
				new(_ => PromptDeleteSelected(),  "Delete",     Geode.Core.Properties.Resources.Delete,   GeodeIcon.Trash,     false),
				new(_ => ExportSelected(),        "Export",     Geode.Core.Properties.Resources.Export,   GeodeIcon.Export,    false),
				new(_ => SelectAll(),             "Select All", Geode.Core.Properties.Resources.SelectAll,GeodeIcon.SelectAll, false),
				new(_ => CancelSelection(),       "Cancel",     Geode.Core.Properties.Resources.Cancel,   GeodeIcon.Close,     false),
			};
		}

		/// <summary>
		/// Null until DataContext is a PointsViewModel, which is why most handlers return early.
		/// </summary>
		private PointsViewModel ViewModel => DataContext as PointsViewModel;

		private void CancelSelection()
		{
			if (ViewModel == null) return;

			// Deselect all
			foreach (var geometry in ViewModel.ScreenGeometry)
				geometry.IsSelected = false;

			UpdateDrawerVisibility();
		}

		private void DeleteSelected()
		{
			// ToList copies the selected items first, so ScreenGeometry is not being enumerated
			// while RemoveGeometry runs.
			foreach (var geometry in ViewModel.ScreenGeometry.Where(geometry => geometry.IsSelected).ToList())
				ViewModel.RemoveGeometry(geometry);
			UpdateDrawerVisibility();
		}

		private void ExportSelected()
		{
			if(ViewModel == null) return;

			// Its Count also fills the success toast, e.g. three selected items give a message
			// built with 3.
			var geometry = ViewModel.ScreenGeometry.Where(f => f.IsSelected)
				.Select(g => g.ToSeriazableGeometry()).ToList();

			var exportWaypointsModel = new ExportWaypointsModel(ViewModel.Analytics)
			{
				GeometryData = geometry,
				GetPath      = _ => _locations.ExportFilesFolder,
				OnExportWaypointsComplete = (_, _) =>
				{
					var capturedDataMessage = new CapturedInputDataMessage(_locations, null);
					capturedDataMessage.Show();
					ToastNotification.SendSuccess(string.Format(Geode.Core.Properties.Resources.ExportedPlaceholderWaypoints, geometry.Count), Geode.Core.Properties.Resources.ExportComplete);
				}
			};

			var exportMessage = new ExportWaypointsMessage(Geode.Core.Properties.Resources.ExportWaypointsTitle, exportWaypointsModel, null);
			exportMessage.Show();
		}

		// Add current location as a waypoint
		private void OnMarkWaypointClicked(object sender, RoutedEventArgs e)
		{
			if (ViewModel == null) return;

			var point = ViewModel.Receiver?.Position;
			// A null Receiver also gives a null point, so both cases warn and stop.
			if(point == null || ViewModel.Receiver?.IsConnected == false)
			{
				ToastNotification.SendWarning("No location found.", string.Empty);
				return;
			}

			var inputTextDialog = new InputTextDialogMessage(inputText =>
			{
				// The waypoint is marked even when no name is entered; the name is only applied
				// for non-empty text.
				ViewModel.MarkCustomWaypointCommand.Execute(point);
				if (string.IsNullOrEmpty(inputText))
					return;

				// The item with the latest TimeStamp is taken to be the one just marked.
				var current = ViewModel.ScreenGeometry.OrderByDescending(x => x.TimeStamp).FirstOrDefault();
				if (current == null)
					return;

				current.Name = inputText;
				// Raised by hand so listeners see the new name.
				current.OnScreenGeometryNameChanged(null, System.EventArgs.Empty);
			}, _ => true)
				{Header = Geode.Core.Properties.Resources.AddWaypoint, TextCaption = Geode.Core.Properties.Resources.Name};
			
			inputTextDialog.Show();
		}


		private void OnPointsItemViewSelectionChanged(object sender, System.EventArgs e)
		{
			UpdateDrawerVisibility();
		}

		// Ignore handler so command bar does not autoscroll when we are viewing
		private void OnRequestBringIntoView(object sender, System.Windows.RequestBringIntoViewEventArgs e)
		{
			// Marking it handled stops the bring-into-view request from going further.
			e.Handled = true;
		}

		private void PromptDeleteSelected()
		{
			if (ViewModel == null) return;

			// Deletion only runs if the user chooses Delete in the warning.
			var count = ViewModel.ScreenGeometry.Count(geometry => geometry.IsSelected);
			UserNotification.SendWarning(Geode.Core.Properties.Resources.DeleteSelectedWaypoints, string.Format(Geode.Core.Properties.Resources.DeletePlaceholderWaypoints, count),
				UserNotificationAction.ForAction(DeleteSelected, Geode.Core.Properties.Resources.Delete),
				UserNotificationAction.NoOp(Geode.Core.Properties.Resources.Cancel));
		}

		// Select all points
		private void SelectAll()
		{
			if (ViewModel == null) return;

			foreach (var geometry in ViewModel.ScreenGeometry)
				geometry.IsSelected = true;
			UpdateDrawerVisibility();
		}

		// If any are selected then show the input bar
		private void UpdateDrawerVisibility()
		{
			if (ViewModel == null) return;

			MultiSelectMenu.IsShown = ViewModel.ScreenGeometry.Any(geometry => geometry.IsSelected);
		}
	}
}
