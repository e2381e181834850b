using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Geode.Core.Model;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;

namespace Geode.Core.ViewModel
{
    /// <summary>
    /// Navigation message for the current receiver's configuration pages.
    /// </summary>
    public class ConfigurationMessage : ScreenChangeMessage<ConfigurationViewModel>
    {
        public ConfigurationMessage() : base(ViewContext.CleanOnMain)
        {
        }
    }

    /// <summary>
    /// One page of the list: the page, the group it sits in, and its parameters as the view edits
    /// them. It knows the values it was last read with, so it can tell whether they were changed.
    /// </summary>
    public class ConfigurationPageViewModel : ObservableObject
    {
        private readonly IList<object> _editors;
        private object[] _read;
        private IList<object> _parameters;

        public ConfigurationPageViewModel(ReceiverConfiguration configuration, string groupName, IApplication application)
        {
            Configuration = configuration;
            GroupName = groupName;
            _editors = configuration.Parameters.Select(p => p is StringConfigurationParameter text ? new StringParameterViewModel(text)
                : p is PickListConfigurationParameter pickList ? new PickListParameterViewModel(pickList)
                : p is ProgressConfigurationParameter progress ? new ProgressParameterViewModel(progress, configuration.DisplayName, application) : (object)p).ToList();
        }

        public ReceiverConfiguration Configuration { get; }

        public string GroupName { get; }

        /// <summary>
        /// A new list each time the page is read again, so the view reads every value anew.
        /// </summary>
        public IList<object> Parameters
        {
            get => _parameters;
            private set => Set(ref _parameters, value);
        }

        /// <summary>
        /// True once the page was read and one of its values differs from what was read.
        /// </summary>
        public bool HasChanges => _read != null && !_read.SequenceEqual(Values());

        /// <summary>
        /// Remembers the values as read and shows them.
        /// </summary>
        public void Read()
        {
            _read = Values();
            Parameters = _editors.ToList();
        }

        private object[] Values()
        {
            return Configuration.Parameters.Select(p =>
            {
                switch (p)
                {
                    case CheckboxConfigurationParameter checkbox: return checkbox.IsChecked;
                    case PickListConfigurationParameter pickList: return pickList.SelectedItem?.Item;
                    case NumericConfigurationParameter numeric: return numeric.Value;
                    case StringConfigurationParameter text: return (object)text.Value;
                    default: return null;
                }
            }).ToArray();
        }
    }

    /// <summary>
    /// A page's pick list, for its editor. The user's pick is offered to the list's pre-commit
    /// handlers; a warning they give goes to the user, who keeps the new item or goes back to the
    /// one before, which the handlers are then told of as an undo.
    /// </summary>
    public class PickListParameterViewModel : ObservableObject
    {
        public PickListParameterViewModel(PickListConfigurationParameter parameter)
        {
            Parameter = parameter;
        }

        public PickListConfigurationParameter Parameter { get; }

        public PickListItem SelectedItem
        {
            get => Parameter.SelectedItem;
            set
            {
                var original = Parameter.SelectedItem;
                if (Equals(value, original))
                {
                    return;
                }
                Parameter.SelectedItem = value;
                RaisePropertyChanged();
                Parameter.RaisePreCommitSelectionChanged(value?.Item, original?.Item, false, out var warning);
                if (warning != null)
                {
                    UserNotification.SendWarning(warning.Message, warning.Caption, UserNotificationAction.NoOp("Keep"),
                        UserNotificationAction.ForAction(() => GoBack(value, original), "Go Back"));
                }
            }
        }

        private void GoBack(PickListItem selection, PickListItem original)
        {
            Parameter.SelectedItem = original;
            RaisePropertyChanged(nameof(SelectedItem));
            Parameter.RaisePreCommitSelectionChanged(original?.Item, selection?.Item, true, out _);
        }
    }

    /// <summary>
    /// A page's progress parameter, for its progress bar: the percent and status it last reported.
    /// The error it reports goes to the user.
    /// </summary>
    public class ProgressParameterViewModel : ObservableObject
    {
        private double _percent;

        public ProgressParameterViewModel(ProgressConfigurationParameter parameter, string title, IApplication application)
        {
            Parameter = parameter;
            parameter.ProgressChanged += (_, e) => application.BeginInvokeOnUI(() => Percent = e.ProgressPercent);
            parameter.StatusChanged += (_, _) => application.BeginInvokeOnUI(() => RaisePropertyChanged(nameof(Status)));
            parameter.ProgressError += (_, e) => UserNotification.SendError(e.Exception.Message, title);
        }

        public ProgressConfigurationParameter Parameter { get; }

        public double Percent
        {
            get => _percent;
            private set => Set(ref _percent, value);
        }

        public string Status => Parameter.Status;
    }

    /// <summary>
    /// The current receiver's configuration pages, by group as its configuration container holds
    /// them. The pages are read as one configuration when they are listed (from the app's settings
    /// first, for the pages that keep their values there, then from the receiver); opening a page
    /// reads it from the receiver again. Save writes the pages whose values were changed, then has
    /// the receiver save them. The receiver is talked to off the UI thread while IsBusy.
    /// </summary>
    public class ConfigurationViewModel : ScreenViewModel<ConfigurationMessage>, ITitledScreenViewModel
    {
        private readonly IApplication _application;
        private readonly IGnssReceiverHost _receiverHost;
        private readonly IStorageManager _storageManager;
        private readonly ILogger _logger;
        private IGnssReceiver _receiver;
        private ConfigurationPageViewModel _selectedPage;
        private bool _isBusy;

        public ConfigurationViewModel(IApplication application, IGnssReceiverHost receiverHost, IStorageManager storageManager, ILogger logger)
        {
            _application = application;
            _receiverHost = receiverHost;
            _storageManager = storageManager;
            _logger = logger;
            SaveCommand = new RelayCommand(() => Run(Save));
            ButtonCommand = new RelayCommand<ButtonConfigurationParameter>(Press);
            receiverHost.CurrentGnssDeviceChanged += OnCurrentGnssDeviceChanged;
            Follow(receiverHost.Current);
        }

        public string Title => "Configuration";

        public bool HasReceiver => _receiver != null;

        public string Status => _receiver == null ? "No receiver is connected." : _receiver.ReceiverName;

        public ObservableCollection<ConfigurationPageViewModel> Pages { get; } = new ObservableCollection<ConfigurationPageViewModel>();

        /// <summary>
        /// Choosing a page opens it.
        /// </summary>
        public ConfigurationPageViewModel SelectedPage
        {
            get => _selectedPage;
            set
            {
                if (Set(ref _selectedPage, value) && value != null)
                {
                    Run(() => Read(value, false));
                }
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set => Set(ref _isBusy, value);
        }

        public RelayCommand SaveCommand { get; }

        /// <summary>
        /// Runs a button parameter's action; one with several actions, or a confirmation to ask,
        /// offers them as the choices of a notification.
        /// </summary>
        public RelayCommand<ButtonConfigurationParameter> ButtonCommand { get; }

        public override void Cleanup()
        {
            _receiverHost.CurrentGnssDeviceChanged -= OnCurrentGnssDeviceChanged;
            Follow(null);
            base.Cleanup();
        }

        private void OnCurrentGnssDeviceChanged(object sender, EventArgs e)
        {
            _application.BeginInvokeOnUI(() => Follow(_receiverHost.Current));
        }

        private void Follow(IGnssReceiver receiver)
        {
            foreach (var page in Pages)
            {
                page.Configuration.TriggerRefresh -= OnTriggerRefresh;
            }
            SelectedPage = null;
            Pages.Clear();
            _receiver = receiver;
            if (receiver != null)
            {
                AddPages(receiver.Container.Configurations, null);
                var pages = Pages.ToList();
                Run(() => pages.ForEach(page => Try(() => Read(page, true))));
            }
            RaisePropertyChanged(nameof(HasReceiver));
            RaisePropertyChanged(nameof(Status));
        }

        private void AddPages(ConfigurationGroup group, string groupName)
        {
            foreach (var configuration in group.Configurations)
            {
                configuration.TriggerRefresh += OnTriggerRefresh;
                Pages.Add(new ConfigurationPageViewModel(configuration, groupName ?? group.DisplayName, _application));
            }
            foreach (var child in group.Children.OrderBy(c => c.SortOrder))
            {
                AddPages(child, groupName == null ? child.DisplayName : groupName + " / " + child.DisplayName);
            }
        }

        /// <summary>
        /// A page asks to be read again, e.g. after another page's save changed it.
        /// </summary>
        private void OnTriggerRefresh(object sender, EventArgs e)
        {
            var page = Pages.FirstOrDefault(p => p.Configuration == sender);
            if (page != null)
            {
                Read(page, false);
            }
        }

        /// <summary>
        /// Reads a page from the receiver; with settings, a page that keeps its values in the app's
        /// settings reads them first.
        /// </summary>
        private void Read(ConfigurationPageViewModel page, bool withSettings)
        {
            if (withSettings && page.Configuration is IPersistableConfiguration persisted)
            {
                persisted.OnRefresh(_storageManager);
            }
            page.Configuration.Refresh(_receiver);
            _application.BeginInvokeOnUI(page.Read);
        }

        /// <summary>
        /// Nothing is sent while a changed page holds a value it refuses. A page that refuses its
        /// values while saving is reported, and the others are still saved.
        /// </summary>
        private void Save()
        {
            var changed = Pages.Where(p => p.HasChanges).ToList();
            var invalid = changed.FirstOrDefault(p => !p.Configuration.Parameters.All(parameter => parameter.Validate()));
            if (invalid != null)
            {
                UserNotification.SendWarning($"{invalid.Configuration.DisplayName} holds a value that is not valid. Nothing was saved.", Title);
                return;
            }

            (_receiver as GnssReceiver)?.OnPreviewSave();
            foreach (var page in changed)
            {
                _logger.InfoFormatted("Saving {0}", page.Configuration);
                Try(() => page.Configuration.Save(_receiver));
            }
            _receiver.Save(_storageManager);
            foreach (var page in changed)
            {
                Read(page, true);
            }
        }

        private void Press(ButtonConfigurationParameter button)
        {
            if (button.Actions.Count == 1 && string.IsNullOrEmpty(button.ConfirmMessageText))
            {
                Run(() => Do(button, button.Actions[0]));
                return;
            }
            BlockingUserNotification.SendNormal(button.ConfirmMessageText ?? button.Label, button.ConfirmMessageCaption ?? button.Label,
                button.Actions.Select(a => UserNotificationAction.ForAction(() => Run(() => Do(button, a)), a.Label)).ToArray());
        }

        /// <summary>
        /// Runs the action, then reads the button's page again, which the action may have changed.
        /// </summary>
        private void Do(ButtonConfigurationParameter button, ButtonConfigurationParameter.ButtonAction action)
        {
            action.Action(_receiver).GetAwaiter().GetResult();
            var page = Pages.FirstOrDefault(p => p.Configuration.Parameters.Contains(button));
            if (page != null)
            {
                Read(page, false);
            }
        }

        private void Run(Action work)
        {
            IsBusy = true;
            Task.Run(() =>
            {
                Try(work);
                _application.BeginInvokeOnUI(() => IsBusy = false);
            });
        }

        /// <summary>
        /// A page's warning goes to the user with the choices it offers; any other failure as an
        /// error.
        /// </summary>
        private void Try(Action work)
        {
            try
            {
                work();
            }
            catch (ConfigurationWarningException e)
            {
                UserNotification.SendWarning(e.Message, e.Caption, e.Actions.Select(a => UserNotificationAction.ForAction(a.Item1, a.Item2)).ToArray());
            }
            catch (Exception e)
            {
                _logger.Error("Configuration failed", e);
                UserNotification.SendError(e.Message, Title);
            }
        }
    }
}
