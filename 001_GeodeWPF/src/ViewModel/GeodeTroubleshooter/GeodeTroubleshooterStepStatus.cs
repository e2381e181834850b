namespace Geode.WPF.ViewModel.GeodeTroubleshooter;

public enum GeodeTroubleshooterStepStatus
{
    /// <summary>
    /// The step has not run: it waits for its turn.
    /// </summary>
    NotStarted = 0,
    Waiting = NotStarted,
    InProgress,
    Success,
    Failure,
}
