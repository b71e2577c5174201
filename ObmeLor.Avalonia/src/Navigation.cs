using System;
using System.Threading.Tasks;
using DialogHostAvalonia;
using ObmeLor.Avalonia.Router;

namespace ObmeLor.Avalonia;

/// <summary>
/// Represents a static class for managing page navigation within an application.
/// </summary>
public static class Navigation
{
    private static readonly HistoryRouter<IViewModelBase> _router;
    /// <summary>
    /// Set when a navigation starts and cleared by EndTransition after the page animation. While
    /// set, Navigate and Back calls are dropped, not queued.
    /// </summary>
    private static bool _isNavigating = false;

    static Navigation()
    {
        // View models are created with Activator.CreateInstance, so each page type needs a
        // parameterless constructor.
        _router = new HistoryRouter<IViewModelBase>(x => (Activator.CreateInstance(x) as IViewModelBase)!);
        // Router events are forwarded so subscribers attach to the static Navigation, not the
        // router.
        _router.CurrentViewModelChanging += (@base, direction) => CurrentViewModelChanging?.Invoke(@base, direction);
        _router.CurrentViewModelChanged += (@base) => CurrentViewModelChanged?.Invoke(@base);
    }

    /// <summary>
    /// Navigates back in the navigation history.
    /// </summary>
    public static void Back()
    {
        if( _isNavigating ) return;
        _isNavigating = true;
        try
        {
            // Null means there was no page to go back to, so no transition will follow and the
            // lock is released here.
            if (_router.Back() == null)
            {
                _isNavigating = false;
            }
        }
        catch
        {
            // Releasing on failure keeps a thrown navigation from blocking every later one.
            _isNavigating = false;
            throw;
        }
    }

    /// <summary>
    /// Navigates to a specified page type.
    /// </summary>
    /// <typeparam name="T">The type of the page to navigate to.</typeparam>
    /// <param name="configure">An optional action to configure arguments associated with the navigated-to page.</param>
    public static void Navigate<T>(Action<T>? configure = null)
        where T : IViewModelBase
    {
        //Checks if the general primary navigation start is running and returns with nothing done.
        if( _isNavigating ) return;
        // Stays set after a successful GoTo until EndTransition runs; if it never runs, all later
        // Navigate and Back calls are ignored.
        _isNavigating = true;
        try
        {
            _router.GoTo<T>(configure);
        }
        catch
        {
            _isNavigating = false;
            throw;
        }
    }

    /// <summary>
    /// This is used to unlock the hard navigation lock used to keep the page
    /// from navigating before the animation has finished.
    /// </summary>
    public static void EndTransition()
    {
        _isNavigating = false;
    }

    /// <summary>
    /// Indicates whether a popup window is currently open.
    /// </summary>
    public static bool IsPopupOpen => DialogHost.IsDialogOpen();

    /// <summary>
    /// Closes the currently active dialog.
    /// </summary>
    public static void CloseActivePopup()
    {
        (DialogHost.GetDialogSession()?.Content as IPopupViewModel)?.RequestClose();
    }

    /// <summary>
    /// Attempts to display a popup window with a specified view model.
    /// </summary>
    /// <typeparam name="T">The type of the view model, which must implement ViewModelBase and IPopupViewModel.</typeparam>
    /// <param name="configure">An action to configure the view model before displaying it. This can be null.</param>
    /// <param name="canTapAway"></param>
    /// <returns>
    /// Returns the result of the popup operation, which can vary depending on the implementation of the view model.
    /// </returns>
    /// <remarks>
    /// This method is asynchronous and will return a result when the popup is closed. The result type is generic,
    /// indicating that it can return any type specified by the view model.
    /// </remarks>
    public static async Task<object?> Popup<T>(Action<T>? configure = null, bool canTapAway = true)
        where T : IViewModelBase, IPopupViewModel
    {
        // Only instantiation goes through the router; the popup is shown with DialogHost, not
        // GoTo.
        return await Popup(_router.InstantiateViewModel(configure), canTapAway);
    }

    /// <summary>
    /// Displays a popup dialog to received active from the e suer prior to continuing application logic or prior to exiting of the current page.
    /// </summary>
    /// <param name="viewModel">The viewmodel to show in the popup dialog.</param>
    /// <param name="canTapAway">Specifies whether the popup window can be closed by tapping away (i.e. by clicking outside the popup window). Defaults to true.</param>
    /// <returns>The task that will contain the result of the popup window <see cref="object"/> or null in the case that the user closed the popup window without providing any input.</returns>
    public static async Task<object?> Popup<T>(T viewModel, bool canTapAway = true)
        where T : IViewModelBase, IPopupViewModel
    {
        // Tells a view model that can also be a page that it is shown as a popup; nothing here
        // resets the flag.
        if (viewModel is IDualFunctionViewModel popupActivate)
        {
            popupActivate.IsPopup = true;
        }

        // Activate completes before the dialog opens, and Deactivate runs only after it has
        // closed.
        await viewModel.Activate();

        var result = await DialogHost.Show(viewModel, (sender, eventArgs) =>
        {
            // Closing is cancelled only if tap-away is off and the view model has not closed
            // itself. BasePopupViewModel.Close sets IsClosed before closing the session, so that
            // close still goes through.
            if (!canTapAway && !viewModel.IsClosed)
                eventArgs.Cancel();
        });

        await viewModel.Deactivate();

        return result;
    }

    /// <summary>
    /// Displays a popup window with the type of <typeparamref name="T"/> viewmodel to receive activate from the user and awaits for the Task containing the result to a particular type denoted by <typeparamref name="TResult"/> that the user selected within the popup window or null if no option was selected.
    /// </summary>
    /// <param name="configure">The action for configuring the created viewmodel <typeparamref name="T"/> prior to display it.</param>
    /// <param name="canTapAway">Specifies whether the popup window can be closed by tapping away (i.e. by clicking outside the popup window). Defaults to true.</param>
    /// <typeparam name="T">The type of the viewmodel that will be used to produce the popup window, which must implement both <see cref="ViewModelBase"/> and <see cref="IPopupViewModel"/></typeparam>
    /// <typeparam name="TResult">The return type to be expected from awaiting this method.</typeparam>
    /// <returns>The task that will contain the result of the popup window <see cref="TResult"/> or null in the case that the user closed the popup window without providing any input.</returns>
    public static async Task<TResult?> Popup<T, TResult>(Action<T>? configure = null, bool canTapAway = true)
        where T : IViewModelBase, IPopupViewModel<TResult>
    {
        return await Popup<T, TResult>(_router.InstantiateViewModel(configure), canTapAway);
    }

    /// <summary>
    /// Displays a popup window containing the specified viewmodel and awaits its result.
    /// </summary>
    /// <param name="viewModel">The viewmodel to be displayed within the popup window.</param>
    /// <param name="canTapAway">Specifies whether the popup window can be closed by tapping away outside its boundaries. Defaults to true.</param>
    /// <typeparam name="T">The type of the viewmodel, which must inherit from <see cref="ViewModelBase"/> and implement <see cref="IPopupViewModel"/></typeparam>
    /// <typeparam name="TResult">The return type to be expected from awaiting this method</typeparam>
    /// <returns>The task that will contain the result of the popup window <see cref="TResult"/> or null in the case that the user closed the popup window without providing any input.</returns>
    public static async Task<TResult?> Popup<T, TResult>(T viewModel, bool canTapAway = true)
        where T : IViewModelBase, IPopupViewModel<TResult>
    {
        if (viewModel is IDualFunctionViewModel popupActivate)
        {
            popupActivate.IsPopup = true;
        }

        await viewModel.Activate();

        // The DialogHost return value is ignored; the result comes from GetResult, so a tap-away
        // returns whatever the view model holds, default for a BasePopupViewModel never closed.
        await DialogHost.Show(viewModel, (sender, eventArgs) =>
        {
            if (!canTapAway && !viewModel.IsClosed)
                eventArgs.Cancel();
        });

        await viewModel.Deactivate();

        return viewModel.GetResult();
    }


    /// <summary>
    /// Resets the navigation router who is responsible for the primary navigation through out the app.
    /// </summary>
    public static void Reset<T>(Action<T>? configure = null)
        where T : IViewModelBase
    {
        // Leaves the navigation lock alone; a pending transition still needs EndTransition.
        _router.Reset(configure);
    }

    /// <summary>
    /// Occurs before the current page has been changed.
    /// </summary>
    public static event Action<IViewModelBase?, RouterDirection>? CurrentViewModelChanging;

    /// <summary>
    /// Occurs after the current page has been changed.
    /// </summary>
    public static event Action<IViewModelBase?>? CurrentViewModelChanged;
}
