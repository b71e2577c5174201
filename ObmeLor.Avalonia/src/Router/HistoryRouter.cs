namespace ObmeLor.Avalonia.Router;

/// <summary>
/// Keeps the history of pages: GoTo opens a new page on top, Back returns to the one beneath, and
/// Reset starts a new history with one page. View models are created by the factory given.
/// </summary>
public class HistoryRouter<T> where T : class
{
    private readonly Func<Type, T> _createViewModel;
    private readonly Stack<T> _history = new();

    public HistoryRouter(Func<Type, T> createViewModel)
    {
        _createViewModel = createViewModel;
    }

    /// <summary>
    /// Raised with the page about to be shown and the way the history moves.
    /// </summary>
    public event Action<T?, RouterDirection>? CurrentViewModelChanging;

    /// <summary>
    /// Raised with the page now shown.
    /// </summary>
    public event Action<T?>? CurrentViewModelChanged;

    public TViewModel InstantiateViewModel<TViewModel>(Action<TViewModel>? configure) where TViewModel : T
    {
        var viewModel = (TViewModel)_createViewModel(typeof(TViewModel));
        configure?.Invoke(viewModel);
        return viewModel;
    }

    public TViewModel GoTo<TViewModel>(Action<TViewModel>? configure) where TViewModel : T
    {
        var viewModel = InstantiateViewModel(configure);
        CurrentViewModelChanging?.Invoke(viewModel, RouterDirection.Forward);
        _history.Push(viewModel);
        CurrentViewModelChanged?.Invoke(viewModel);
        return viewModel;
    }

    /// <summary>
    /// Returns the page now shown, or null when there is no page to go back to.
    /// </summary>
    public T? Back()
    {
        if (_history.Count < 2)
            return null;
        var previous = _history.ElementAt(1);
        CurrentViewModelChanging?.Invoke(previous, RouterDirection.Backward);
        _history.Pop();
        CurrentViewModelChanged?.Invoke(previous);
        return previous;
    }

    public TViewModel Reset<TViewModel>(Action<TViewModel>? configure) where TViewModel : T
    {
        _history.Clear();
        return GoTo(configure);
    }
}
