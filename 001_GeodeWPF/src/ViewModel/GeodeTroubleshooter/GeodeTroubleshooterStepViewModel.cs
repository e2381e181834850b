/*
 * Represents one troubleshooter step whose work is supplied as a delegate. Running the step hands
 * the view model itself to that delegate, which can then report progress through Description and
 * Status. Every property raises change notifications through Set.
 */
using GalaSoft.MvvmLight;
using System.Threading.Tasks;
using System;

namespace Geode.WPF.ViewModel.GeodeTroubleshooter;

public class GeodeTroubleshooterStepViewModel : ObservableObject
{
    private readonly Func<GeodeTroubleshooterStepViewModel, Task> _performStepFunc;
    private GeodeTroubleshooterStepStatus _status;
    private string _title;
    private bool _started;
    private string _description = "Not started.";

    public GeodeTroubleshooterStepViewModel(string title, Func<GeodeTroubleshooterStepViewModel, Task> performStepFunc)
    {
        Title = title;
        _performStepFunc = performStepFunc;
    }

    public string Description
    {
        get => _description;
        set => Set(ref _description, value);
    }

    public GeodeTroubleshooterStepStatus Status
    {
        get => _status;
        set
        {
            Set(ref _status, value);
            // Started follows Status: any status other than Waiting marks the step as started, so
            // setting Status updates both.
            Started = Status != GeodeTroubleshooterStepStatus.Waiting;
        }
    }

    public string Title
    {
        get => _title;
        set => Set(ref _title, value);
    }

    public bool Started
    {
        get => _started;
        set => Set(ref _started, value);
    }

    public Task PerformStepAsync()
    {
        return _performStepFunc.Invoke(this);
    }
}
