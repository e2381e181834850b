using System;
using System.Collections.Generic;
using System.IO;
using Geode.Core.Services;
using Mvvm.Core;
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
    public class ExportWaypointsMessage : InputTextDialogMessage
    {
        public ExportWaypointsMessage(string title, ExportWaypointsModel model, ViewContext viewContext)
            : base(model.Export, name => !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0, viewContext)
        {
            Header = title;
            TextCaption = "File name";
            AcceptCaption = "Export";
            Text = "Waypoints " + DateTime.Now.ToString("yyyy-MM-dd HHmmss");
        }
    }
}
