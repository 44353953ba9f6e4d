namespace RestaurantManagement.WPF.Helpers;

/// <summary>
/// RelayCommand for an asynchronous delegate, which Execute starts and awaits.
/// </summary>
public class AsyncRelayCommand : RelayCommand
{
    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
        : base(async parameter => await execute(parameter), canExecute)
    {
    }
}
