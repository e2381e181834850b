/*
 * Lists the files in the export and capture folders on a screen: the message carries the folder
 * locations, and when it is shown it hands itself to its view model, which gathers the files into
 * Files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight;
using Geode.Core.Model;
using Mvvm.Core;
using Mvvm.Core.ViewModel;

namespace Geode.Core.ViewModel
{
    /// <summary>
    /// Shows the files the program has captured and exported.
    /// </summary>
    public class CapturedInputDataMessage : ScreenChangeMessage<CapturedInputDataViewModel>
    {
        public CapturedInputDataMessage(ILocations locations, ViewContext viewContext) : base(viewContext)
        {
            Locations = locations;
        }

        public ILocations Locations { get; }

        protected override void OnShow(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            // Runs on every show, reshow included, so the list is read afresh each time.
            ViewModel.OnLoad(this);
        }
    }

    public class CapturedInputDataViewModel : ScreenViewModel<CapturedInputDataMessage>, ITitledScreenViewModel
    {
        private IList<string> _files = new List<string>();

        public string Title => "Captured Data";

        /// <summary>
        /// The files of the export and capture folders, newest first.
        /// </summary>
        public IList<string> Files
        {
            get => _files;
            private set => Set(ref _files, value);
        }

        public override void OnLoad(CapturedInputDataMessage message)
        {
            // A missing folder is skipped rather than read; the files of both folders are merged
            // and sorted by last write time, so a file written later comes first whichever folder
            // holds it.
            Files = new[] { message.Locations.ExportFilesFolder, message.Locations.CaptureInputDataFolder }
                .Where(Directory.Exists)
                .SelectMany(Directory.GetFiles)
                .OrderByDescending(File.GetLastWriteTime)
                .ToList();
        }
    }
}
