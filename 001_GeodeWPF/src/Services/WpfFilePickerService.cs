/*
 * Lets the user pick one file to open with the Windows open picker, run on the UI thread through
 * the application, and returns its path, or null if nothing is picked. Filters with any wildcard
 * extension are dropped. The remaining extensions become distinct dotted type filters, or "*" if
 * none remain. A progress message covers the whole call and is hidden in finally; any error is
 * logged and gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Geode.Core.Services;
using LorroMex;
using LorroMex.Core.IO;
using LorroMex.Logging;
using Mvvm.Core.ViewModel;
using Windows.Storage.Pickers;

namespace Geode.WPF.Services
{
	public class WpfFilePickerService : IFilePickerService
	{
		private readonly IApplication _application;
		private readonly ILogger      _logger;

		public WpfFilePickerService(IApplication application, ILogger logger)
		{
			_application = application ?? throw new ArgumentNullException(nameof(application));
			_logger      = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		public async Task<FilePath> PickFile(string pickerTitle, params FilePickerFilter[] filters)
		{
			FilePath selectedPath = null;
			var      progress     = ProgressMessage.Show();
			try
			{
				// The outer await gets the task of the async lambda and the inner one waits for
				// the pick; selectedPath is only set once both finish.
				await await _application.InvokeOnUIAsync(async () =>
				{
					var picker = new FileOpenPicker
					{
						ViewMode               = PickerViewMode.List,
						SuggestedStartLocation = PickerLocationId.ComputerFolder
					};
					// The picker must be tied to the main window's handle before it is shown.
					InitializeWithWindowHelper.InitializeWithWindow(picker);

					// Example: filters {"txt","csv"}, {"txt"} and {"*"} give ".txt" and ".csv".
					filters = filters.Where(f => !f.Extensions.Any(e => e.Contains('*'))).ToArray();
					if (filters.Length == 0)
						picker.FileTypeFilter.Add("*");
					else
						filters.SelectMany(f => f.Extensions).Select(e => $".{e}").Distinct()
							.ForEach(e => picker.FileTypeFilter.Add(e));

					var file = await picker.PickSingleFileAsync();
					selectedPath = file != null ? new FilePath(file.Path) : null;
				});
			}
			catch (Exception exc) { _logger.Error("An error occurred during user file picking", exc); }
			finally { progress.Hide(); }

			return selectedPath;
		}
	}
}
