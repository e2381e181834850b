/*
 * Keeps the waypoints marked on the points screen, together with the current receiver's state.
 * MarkCustomWaypointCommand takes a position as its parameter and appends a
 * ScreenGeometryViewModel that copies its coordinates and is named from a running counter.
 * ToSeriazableGeometry turns a waypoint into a plain object for export. CurrentReceiverViewModel
 * follows the receiver host as the current receiver changes and keeps the last position that
 * receiver reported. PointsViewModel's Cleanup detaches it.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Geode.Core.Services;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Mvvm.Core;
using Mvvm.Core.ViewModel;

namespace Geode.Core.ViewModel
{
    /// <summary>
    /// Navigation message for the points screen.
    /// </summary>
    public class PointsMessage : ScreenChangeMessage<PointsViewModel>
    {
        public PointsMessage() : base(ViewContext.CleanOnMain)
        {
        }
    }

    /// <summary>
    /// The waypoints marked on this screen; each can be selected, renamed, removed and exported.
    /// </summary>
    public class PointsViewModel : ScreenViewModel
    {
        /// <summary>
        /// Counts the waypoints ever marked on this view model and never goes down. After marking
        /// three and removing "Waypoint 2", the next one is "Waypoint 4".
        /// </summary>
        private int _marked;

        public PointsViewModel(IGnssReceiverHost receiverHost, IAnalytics analytics)
        {
            Analytics = analytics;
            Receiver = new CurrentReceiverViewModel(receiverHost);
            // The position comes in as the command parameter and has no can-execute check. It must
            // not be null, because the waypoint constructor reads its coordinates.
            MarkCustomWaypointCommand = new RelayCommand<GnssPosition>(MarkCustomWaypoint);
        }

        public IAnalytics Analytics { get; }

        public CurrentReceiverViewModel Receiver { get; }

        public ObservableCollection<ScreenGeometryViewModel> ScreenGeometry { get; } = new ObservableCollection<ScreenGeometryViewModel>();

        /// <summary>
        /// Marks a waypoint at the given position, named by its number.
        /// </summary>
        public ICommand MarkCustomWaypointCommand { get; }

        public void RemoveGeometry(ScreenGeometryViewModel geometry)
        {
            // Removing a geometry that is not in the list does nothing.
            ScreenGeometry.Remove(geometry);
        }

        public override void Cleanup()
        {
            // Detaches the receiver view model from the host and from the receiver before the base
            // cleanup.
            Receiver.Cleanup();
            base.Cleanup();
        }

        private void MarkCustomWaypoint(GnssPosition position)
        {
            // The prefix increment runs before the name is built, so the first waypoint is
            // "Waypoint 1".
            ScreenGeometry.Add(new ScreenGeometryViewModel(position) { Name = "Waypoint " + ++_marked });
        }
    }

    /// <summary>
    /// One waypoint as the screen shows it.
    /// </summary>
    public class ScreenGeometryViewModel : ObservableObject
    {
        private bool _isSelected;

        public ScreenGeometryViewModel(GnssPosition position)
        {
            // The moment of marking, in local time, not any time carried by the position.
            TimeStamp = DateTime.Now;
            Latitude = position.Latitude;
            Longitude = position.Longitude;
            Altitude = position.SeaLevelAltitude;
        }

        public DateTime TimeStamp { get; }

        public double Latitude { get; }

        public double Longitude { get; }

        public double Altitude { get; }

        /// <summary>
        /// Setting it notifies nobody; OnScreenGeometryNameChanged does.
        /// </summary>
        public string Name { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        /// <summary>
        /// Has an event-handler signature so it can be attached to a rename event; its sender and
        /// arguments are ignored.
        /// </summary>
        public void OnScreenGeometryNameChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(Name));
        }

        /// <summary>
        /// Copies the values as they are at the time of the call, including the current Name.
        /// </summary>
        public SerializableGeometry ToSeriazableGeometry()
        {
            return new SerializableGeometry
            {
                Name = Name,
                TimeStamp = TimeStamp,
                Latitude = Latitude,
                Longitude = Longitude,
                Altitude = Altitude,
            };
        }
    }

    /// <summary>
    /// A waypoint as it is written to an export file.
    /// </summary>
    public class SerializableGeometry
    {
        public string Name { get; set; }

        public DateTime TimeStamp { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Altitude { get; set; }
    }

    /// <summary>
    /// The current receiver and the last position it reported.
    /// </summary>
    public class CurrentReceiverViewModel : ObservableObject, ICleanup
    {
        private readonly IGnssReceiverHost _receiverHost;
        private IGnssReceiver _receiver;
        private GnssPosition _position;

        public CurrentReceiverViewModel(IGnssReceiverHost receiverHost)
        {
            _receiverHost = receiverHost;
            receiverHost.CurrentGnssDeviceChanged += OnCurrentGnssDeviceChanged;
            Follow(receiverHost.Current);
        }

        /// <summary>
        /// False when no receiver is followed, because a null result does not equal true.
        /// </summary>
        public bool IsConnected => _receiver?.IsConnected == true;

        /// <summary>
        /// Null until the current receiver reports a position.
        /// </summary>
        public GnssPosition Position
        {
            get => _position;
            private set => Set(ref _position, value);
        }

        public void Cleanup()
        {
            _receiverHost.CurrentGnssDeviceChanged -= OnCurrentGnssDeviceChanged;
            Follow(null);
        }

        private void OnCurrentGnssDeviceChanged(object sender, EventArgs e)
        {
            Follow(_receiverHost.Current);
        }

        private void Follow(IGnssReceiver receiver)
        {
            if (_receiver != null)
                _receiver.GnssPositionReceived -= OnGnssPositionReceived;
            _receiver = receiver;
            // Cleared on every switch, so the previous receiver's last position is never shown as
            // the new one's.
            Position = null;
            if (receiver != null)
                receiver.GnssPositionReceived += OnGnssPositionReceived;
            // IsConnected is computed, so bindings are told to re-read it here when the followed
            // receiver changes; this class raises it nowhere else.
            RaisePropertyChanged(nameof(IsConnected));
        }

        private void OnGnssPositionReceived(object sender, GnssPositionReceivedEventArgs e)
        {
            // Set raises PropertyChanged only when the new position differs from the one held.
            Position = e.Position;
        }
    }
}
