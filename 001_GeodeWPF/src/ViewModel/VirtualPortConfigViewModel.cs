using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Geode.WPF.ViewModel;

/// <summary>
/// One virtual port of the Geode group as the settings screen lists it: its COM name and whether
/// programs may write to the receiver through it. Edits stay here until Save.
/// </summary>
public class VirtualPortConfigViewModel : ObservableObject
{
    private readonly int? _comIndex;
    private bool _savedWritable;
    private bool _writable;
    private bool _pending;

    public VirtualPortConfigViewModel(Guid guid, int? comIndex, bool writable, Action<VirtualPortConfigViewModel> delete)
    {
        Guid = guid;
        _comIndex = comIndex;
        _savedWritable = _writable = writable;
        DeleteCommand = new RelayCommand(() => delete(this), () => !Pending, keepTargetAlive: true);
    }

    public Guid Guid { get; }

    /// <summary>
    /// The COM name, or the GUID while the driver has given the port no number yet.
    /// </summary>
    public string Name => _comIndex != null ? $"COM{_comIndex}" : Guid.ToString();

    /// <summary>
    /// True while the port is being created.
    /// </summary>
    public bool Pending
    {
        get => _pending;
        set
        {
            Set(ref _pending, value);
            DeleteCommand.RaiseCanExecuteChanged();
        }
    }

    public bool Writable
    {
        get => _writable;
        set
        {
            Set(ref _writable, value);
            RaisePropertyChanged(nameof(HasChanges));
        }
    }

    public bool HasChanges => _writable != _savedWritable;

    public RelayCommand DeleteCommand { get; }

    public static VirtualPortConfigViewModel FromPortInfo(VirtualPortDriverConfigurator.PortInfo port, Action<VirtualPortConfigViewModel> delete)
    {
        return new VirtualPortConfigViewModel(port.Guid, port.ComIndex, port.Config.Writable, delete);
    }

    /// <summary>
    /// Writes the port's configuration to the driver, in the Geode group.
    /// </summary>
    public void Save(VirtualPortDriverConfigurator configurator)
    {
        configurator.SetPortConfig(Guid, new PortConfig { Group = VirtualPortDriverConfigurator.GeodeConnectPortGroupGuid, Writable = _writable });
        _savedWritable = _writable;
        RaisePropertyChanged(nameof(HasChanges));
    }
}
