using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Geode.Core.Services;
using LorroMex;
using Mvvm.Core.ViewModel;
using Windows.Storage.Pickers;

namespace Geode.WPF.Services
{
	public class WpfFileExportService : IFileExportService
	{
		private readonly IApplication _application;

		public WpfFileExportService(IApplication application)
		{
			_application = application;
		}

		public async Task ExportFile(string suggestedFileName, byte[] fileContents, params FilePickerFilter[] filters)
		{
			// The picker must be created and shown on the UI thread; the progress indicator is
			// hidden in finally even on error. Double await: the outer one gets the task of the
			// async lambda, the inner one waits until the file is picked and written.
			await await _application.InvokeOnUIAsync(async () =>
			{
				var progress = ProgressMessage.Show();
				try
				{
					var picker = new FileSavePicker
					{
						SuggestedFileName      = suggestedFileName,
						SuggestedStartLocation = PickerLocationId.DocumentsLibrary
					};
					InitializeWithWindowHelper.InitializeWithWindow(picker);

					// Wildcard filters are dropped because save-picker choices need concrete
					// extensions; extensions are given without the dot and one is prefixed here.
					filters.Where(f => !f.Extensions.Any(e => e.Contains('*')))
						.ForEach(f => picker.FileTypeChoices.Add(f.Name, f.Extensions.Select(e => $".{e}").ToList()));

					var file = await picker.PickSaveFileAsync();
					// A null file means the user cancelled, so nothing is written.
					if (file != null)
						File.WriteAllBytes(file.Path, fileContents);
				}
				catch (Exception exc)
				{
					App.Logger.Error("An error occurred during user file picking", exc);
				}
				finally
				{
					progress.Hide();
				}
			});
		}
	}
}
