using System.Collections.ObjectModel;
using BelteRia.AdminConsole.Localization;
using BelteRia.AdminConsole.Services;

namespace BelteRia.AdminConsole.Mvvm;

/// <summary>
/// Common behaviour for each management page: busy state, translated error/notice surfacing, and a
/// refresh entry point the navigation host calls when the page is shown.
/// </summary>
public abstract class PageViewModel : Observable
{
    private bool busy;
    private string? errorKey;
    private string? errorDetail;
    private string? noticeKey;

    /// <summary>
    /// Initialises a new instance of the <see cref="PageViewModel"/> class.
    /// </summary>
    /// <param name="gateway">The gateway used to reach the local service.</param>
    protected PageViewModel(IAdminGateway gateway)
    {
        this.Gateway = gateway;
    }

    /// <summary>Gets the translated title of the page.</summary>
    public abstract string Title { get; }

    /// <summary>Gets a value indicating whether an operation is in progress.</summary>
    public bool IsBusy
    {
        get => this.busy;
        private set => this.Set(ref this.busy, value);
    }

    /// <summary>Gets the current error message, translated into the application language.</summary>
    public string ErrorMessage => this.errorKey is { } key ? Strings.Get(key) : string.Empty;

    /// <summary>Gets the optional technical detail accompanying the error, verbatim.</summary>
    public string ErrorDetail => this.errorDetail ?? string.Empty;

    /// <summary>Gets a value indicating whether an error message is present.</summary>
    public bool HasError => this.errorKey is not null;

    /// <summary>Gets the current informational message, translated into the application language.</summary>
    public string Notice => this.noticeKey is { } key ? Strings.Get(key) : string.Empty;

    /// <summary>Gets a value indicating whether an informational message is present.</summary>
    public bool HasNotice => this.noticeKey is not null;

    /// <summary>Re-raises the translated texts after the application language changed.</summary>
    public virtual void OnLanguageChanged()
    {
        this.Raise(nameof(this.Title));
        this.Raise(nameof(this.ErrorMessage));
        this.Raise(nameof(this.Notice));
    }

    /// <summary>
    /// Reloads the page data from the service. Implementations translate any failure with
    /// <see cref="ShowFailure"/> or <see cref="RunAsync{T}"/> rather than letting it escape.
    /// </summary>
    public abstract Task RefreshAsync();

    /// <summary>Gets the gateway used to reach the local service.</summary>
    protected IAdminGateway Gateway { get; }

    /// <summary>
    /// Runs an operation under the busy flag, surfacing its failure key as a translated error and
    /// returning <see langword="null"/> on failure.
    /// </summary>
    /// <param name="operation">The operation to run.</param>
    /// <returns>The operation value, or <see langword="null"/> if it failed.</returns>
    protected async Task<T?> RunAsync<T>(Func<Task<AdminResult<T>>> operation)
        where T : class
    {
        // The busy flag is set before anything else. A second operation started while one runs is
        // not blocked here; it shares the same flag.
        this.IsBusy = true;
        // Clearing messages first means a successful operation leaves no stale error or notice
        // from an earlier one.
        this.ClearMessages();

        try
        {
            // ConfigureAwait(true) resumes on the UI thread. The Raise calls below depend on this,
            // because they update bound properties.
            AdminResult<T> result = await operation().ConfigureAwait(true);
            if (result.IsSuccess)
            {
                return result.Value;
            }

            // On failure, Failure is assumed non-null. An AdminResult that is neither successful
            // nor carrying a failure would throw here.
            this.errorKey = result.Failure!.MessageKey;
            this.errorDetail = result.Failure.Detail;
            this.Raise(nameof(this.ErrorMessage));
            this.Raise(nameof(this.ErrorDetail));
            // HasNotice is not raised here because ClearMessages above already cleared the notice
            // and raised it.
            this.Raise(nameof(this.HasError));
            return null;
        }
        finally
        {
            // The finally block resets the busy flag even when the operation throws. Uncaught
            // exceptions, such as cancellation, still propagate.
            this.IsBusy = false;
        }
    }

    /// <summary>Surfaces an error from a key or an inline exception handler.</summary>
    protected void ShowFailure(string messageKey, string? detail = null)
    {
        this.errorKey = messageKey;
        this.errorDetail = detail;
        // An error replaces any notice, so the page never shows a failure and a notice at the same
        // time.
        this.noticeKey = null;
        this.Raise(nameof(this.ErrorMessage));
        this.Raise(nameof(this.ErrorDetail));
        this.Raise(nameof(this.HasError));
        this.Raise(nameof(this.Notice));
        this.Raise(nameof(this.HasNotice));
    }

    /// <summary>Surfaces an informational message.</summary>
    protected void Notify(string key)
    {
        // A notice leaves any current error in place, so a page can show both.
        this.noticeKey = key;
        this.Raise(nameof(this.Notice));
        this.Raise(nameof(this.HasNotice));
    }

    /// <summary>Clears any error or notice.</summary>
    protected void ClearMessages()
    {
        this.errorKey = null;
        this.errorDetail = null;
        this.noticeKey = null;
        this.Raise(nameof(this.ErrorMessage));
        this.Raise(nameof(this.ErrorDetail));
        this.Raise(nameof(this.HasError));
        this.Raise(nameof(this.Notice));
        this.Raise(nameof(this.HasNotice));
    }

    /// <summary>Replaces the contents of a collection.</summary>
    protected static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Clearing and re-adding one item at a time raises a change event per item, not one bulk
        // reset. An empty items sequence simply leaves the collection empty.
        target.Clear();
        foreach (T item in items)
        {
            target.Add(item);
        }
    }
}
