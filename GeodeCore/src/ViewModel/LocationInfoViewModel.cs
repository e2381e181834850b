/*
 * Shows the current GNSS receiver's position as six labelled lines, and lets the user change their
 * order and save it. The view model subscribes to the receiver host and, through Follow, to
 * whichever receiver is current, moving its handler when the host switches device. Each reported
 * position is passed to the UI thread, where Show formats it into the lines, which it finds by id.
 * Cleanup must run to drop both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using GalaSoft.MvvmLight;
using Geode.Core.Model;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.ViewModel;

namespace Geode.Core.ViewModel
{
    /// <summary>
    /// Navigation message for the location readout.
    /// </summary>
    public class LocationInfoMessage : ScreenChangeMessage<LocationInfoViewModel>
    {
        public LocationInfoMessage() : base(ViewContext.CleanOnMain)
        {
        }
    }

    /// <summary>
    /// One line of the readout: what it shows and its current value.
    /// </summary>
    public class LocationItemViewModel : ObservableObject
    {
        /// <summary>
        /// Shown until the first position arrives, and kept by any line that Show has nothing for.
        /// </summary>
        private string _value = "—";

        public LocationItemViewModel(string id, string title)
        {
            Id = id;
            Title = title;
        }

        public string Id { get; }

        public string Title { get; }

        public string Value
        {
            get => _value;
            set => Set(ref _value, value);
        }
    }

    /// <summary>
    /// The current receiver's position, fix, satellites and accuracy, from each position it
    /// reports; the lines keep the order the user gave them.
    /// </summary>
    public class LocationInfoViewModel : ScreenViewModel<LocationInfoMessage>, ITitledScreenViewModel
    {
        private readonly IApplication _application;
        private readonly IGnssReceiverHost _receiverHost;
        private readonly AppSettings _settings;
        private readonly IStorageManager _storageManager;
        private readonly ILogger _logger;
        private IGnssReceiver _receiver;

        public LocationInfoViewModel(IApplication application, IGnssReceiverHost receiverHost, AppSettings settings, IStorageManager storageManager, ILogger logger)
        {
            _application = application;
            _receiverHost = receiverHost;
            _settings = settings;
            _storageManager = storageManager;
            _logger = logger;
            LocationItems = new ObservableCollection<LocationItemViewModel>
            {
                new LocationItemViewModel("latitude", "Latitude"),
                new LocationItemViewModel("longitude", "Longitude"),
                new LocationItemViewModel("altitude", "Altitude"),
                new LocationItemViewModel("fix", "Fix"),
                new LocationItemViewModel("satellites", "Satellites"),
                new LocationItemViewModel("accuracy", "Accuracy"),
            };
            // The constructor attaches to whichever receiver is current now; later switches arrive
            // through OnCurrentGnssDeviceChanged.
            receiverHost.CurrentGnssDeviceChanged += OnCurrentGnssDeviceChanged;
            Follow(receiverHost.Current);
        }

        public string Title => "Location";

        public ObservableCollection<LocationItemViewModel> LocationItems { get; }

        /// <summary>
        /// Puts the lines named in the order first, in that order; the others follow as they were.
        /// </summary>
        public void SortLocationItems(IList<string> order)
        {
            // OrderBy is stable, so ids missing from the order share the key order.Count and keep
            // their relative order at the end. For example, the order ["fix", "latitude"] gives
            // fix, latitude, longitude, altitude, satellites, accuracy. Ids in the order that name
            // no line are ignored, and a duplicated id counts at its first index.
            var sorted = LocationItems.OrderBy(i => order.Contains(i.Id) ? order.IndexOf(i.Id) : order.Count).ToList();
            // Items are moved rather than the collection being rebuilt, so bound views get Move
            // notifications and Item still finds the same instances. After step i, positions 0 to
            // i hold their final items, so each item still to place sits at index i or later.
            for (var i = 0; i < sorted.Count; i++)
                LocationItems.Move(LocationItems.IndexOf(sorted[i]), i);
        }

        public void SaveCurrentLocationItemSortOrderIds()
        {
            // Stores the ids in the order now on screen; SortLocationItems can later apply that
            // list again.
            _settings.LocationItemOrder = LocationItems.Select(i => i.Id).ToList();
            _settings.Save(_storageManager);
        }

        public override void Cleanup()
        {
            _receiverHost.CurrentGnssDeviceChanged -= OnCurrentGnssDeviceChanged;
            // Follow(null) only removes the handler from the receiver being followed and
            // subscribes to nothing.
            Follow(null);
            base.Cleanup();
        }

        private void OnCurrentGnssDeviceChanged(object sender, EventArgs e)
        {
            Follow(_receiverHost.Current);
        }

        private void Follow(IGnssReceiver receiver)
        {
            // The old receiver is detached first, so a replaced receiver stops updating this
            // screen. Following the same receiver again removes its handler and adds it back, so
            // it is never attached twice.
            if (_receiver != null)
                _receiver.GnssPositionReceived -= OnGnssPositionReceived;
            _receiver = receiver;
            if (receiver != null)
            {
                _logger.InfoFormatted("Showing the location of {0}", receiver.ReceiverName);
                receiver.GnssPositionReceived += OnGnssPositionReceived;
            }
        }

        private void OnGnssPositionReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            var position = e.Position;
            // The lines are bound to the view, so they are changed on the UI thread through
            // BeginInvokeOnUI rather than in the event handler.
            _application.BeginInvokeOnUI(() => Show(position));
        }

        private void Show(GnssPosition position)
        {
            var culture = CultureInfo.CurrentCulture;
            // Numbers follow the current culture: under en-US a latitude of 47.1234567 gives
            // "47.1234567°", and under de-DE it gives "47,1234567°".
            Item("latitude").Value = position.Latitude.ToString("F7", culture) + "°";
            Item("longitude").Value = position.Longitude.ToString("F7", culture) + "°";
            Item("altitude").Value = position.SeaLevelAltitude.ToString("F2", culture) + " m";
            Item("fix").Value = position.FixQuality.ToString();
            Item("satellites").Value = position.SatellitesInFix.ToString(culture);
            var accuracy = position.Accuracy;
            // A horizontal error wins, giving for example "±0.85 m". Without one, HDOP is used,
            // giving for example "HDOP 1.2". With neither, or with no Accuracy at all, the line
            // shows "—".
            Item("accuracy").Value = accuracy?.HorizontalError != null
                ? "±" + accuracy.HorizontalError.Value.ToString("F2", culture) + " m"
                : accuracy?.Hdop != null ? "HDOP " + accuracy.Hdop.Value.ToString("F1", culture) : "—";
        }

        private LocationItemViewModel Item(string id)
        {
            // First throws InvalidOperationException for an unknown id. The six ids are fixed in
            // the constructor and sorting only moves lines, so every id used by Show is found.
            return LocationItems.First(i => i.Id == id);
        }
    }
}
