using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Geode.Core.Services;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Newtonsoft.Json;

namespace Geode.Core.ViewModel
{
    /// <summary>
    /// What an export writes and where: the waypoints go to a JSON file named by the user in the
    /// folder GetPath gives for that name.
    /// </summary>
    public class ExportWaypointsModel
    {
        private readonly IAnalytics _analytics;

        public ExportWaypointsModel(IAnalytics analytics)
        {
            _analytics = analytics;
        }

        public IList<SerializableGeometry> GeometryData { get; set; }

        /// <summary>
        /// The folder for a file name.
        /// </summary>
        public Func<string, string> GetPath { get; set; }

        /// <summary>
        /// Called with the model and the file written.
        /// </summary>
        public Action<ExportWaypointsModel, string> OnExportWaypointsComplete { get; set; }

        public void Export(string fileName)
        {
            var folder = GetPath(fileName);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileName + ".json");
            File.WriteAllText(path, JsonConvert.SerializeObject(GeometryData, Formatting.Indented));
            _analytics.TrackEvent("ExportWaypoints", new Dictionary<string, string> { { "Count", GeometryData.Count.ToString() } });
            OnExportWaypointsComplete?.Invoke(this, path);
        }
    }

    /// <summary>
    /// Asks for the export file's name, then exports.
    /// </summary>
    public class ExportWaypointsMessage : ScreenChangeMessage<ExportWaypointsViewModel>
    {
        public ExportWaypointsMessage(string title, ExportWaypointsModel model, ViewContext viewContext) : base(viewContext)
        {
            Title = title;
            Model = model;
            NewInstance = true;
            RequestType = ScreenRequestType.Dialog;
        }

        public string Title { get; }

        public ExportWaypointsModel Model { get; }

        protected override void OnShow(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            ViewModel.OnLoad(this);
        }
    }

    public class ExportWaypointsViewModel : ScreenViewModel<ExportWaypointsMessage>, ITitledScreenViewModel
    {
        private ExportWaypointsMessage _message;
        private string _fileName;

        public ExportWaypointsViewModel()
        {
            ExportCommand = new RelayCommand(Export, () => !string.IsNullOrWhiteSpace(FileName) && FileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
            CancelCommand = new RelayCommand(() => _message.Hide());
        }

        public string Title => _message?.Title;

        public string FileName
        {
            get => _fileName;
            set
            {
                Set(ref _fileName, value);
                ((RelayCommand)ExportCommand).RaiseCanExecuteChanged();
            }
        }

        public ICommand ExportCommand { get; }

        public ICommand CancelCommand { get; }

        public override void OnLoad(ExportWaypointsMessage message)
        {
            _message = message;
            RaisePropertyChanged(nameof(Title));
            FileName = "Waypoints " + DateTime.Now.ToString("yyyy-MM-dd HHmmss");
        }

        private void Export()
        {
            _message.Hide();
            _message.Model.Export(FileName);
        }
    }
}
