/*
 * Shows WinUI ContentDialogs for messages, errors, warnings, successes, confirmations and a
 * license notice, and sends all of them through one private pipeline. Each public method builds a
 * DialogRequest, either close-only or primary-plus-close. ShowAsync then queues it behind a
 * single-slot semaphore, CreateDialog turns it into a ContentDialog, and PresentAsync shows it on
 * the dispatcher thread of the given XamlRoot. Button captions come from the resource loader, and
 * the Messages constants are used when a lookup throws. The void variants start the task and
 * discard it, so callers neither wait for it nor observe its exceptions.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;

namespace pridevio.Helpers;

public static class DialogHelper {
    /// <summary>
    /// Created on first use through the ResourceLoader property and reused for every later lookup.
    /// </summary>
    private static ResourceLoader? _resourceLoader;
    private static ResourceLoader ResourceLoader => _resourceLoader ??= new();
    /// <summary>
    /// If the resource lookup throws, the built-in Messages caption is used, so a dialog still gets
    /// a close button.
    /// </summary>
    private static string DefaultCloseButtonText {
        get {
            try {
                return ResourceLoader.GetString("Common_Close");
            }
            catch {
                return Messages.DialogHelper.CloseButton;
            }
        }
    }

    /// <summary>
    /// Allows one dialog at a time: a second request waits in ShowAsync until the first dialog has
    /// closed, so dialogs queue rather than overlap.
    /// </summary>
    private static readonly SemaphoreSlim DialogLock = new(1, 1);

    /// <summary>
    /// A null or whitespace primary or secondary caption means that button is left off the dialog
    /// (see CreateDialog).
    /// </summary>
    private readonly record struct DialogRequest(
        string Title,
        object Content,
        string? PrimaryButtonText,
        string? SecondaryButtonText,
        string? CloseButtonText,
        ContentDialogButton DefaultButton) {
            /// <summary>
            /// The close button is the only button and the default, so Enter dismisses the dialog.
            /// </summary>
            public static DialogRequest ForMessage(string title, object content,
                string closeButtonText) => new(
                    title, content,
                    PrimaryButtonText: null,
                    SecondaryButtonText: null,
                    closeButtonText, ContentDialogButton.Close);

            /// <summary>
            /// The primary button is the default, so Enter confirms.
            /// </summary>
            public static DialogRequest ForConfirmation(string title, object content,
                string primaryButtonText, string closeButtonText) => new(
                    title, content,
                    primaryButtonText,
                    SecondaryButtonText: null,
                    closeButtonText, ContentDialogButton.Primary);
        }

    public static Task ShowMessageAsync(
        string title,
        string content,
        XamlRoot xamlRoot,
        string? closeButtonText = null,
        CancellationToken cancellationToken = default
    ) {
        closeButtonText ??= DefaultCloseButtonText;
        return ShowAsync(
                                    DialogRequest.ForMessage(title, content, closeButtonText),
                                    xamlRoot,
                                    cancellationToken);
    }

    public static void ShowMessage(
        string title,
        string content,
        XamlRoot xamlRoot,
        string? closeButtonText = null
    ) => _ = ShowMessageAsync(title, content, xamlRoot, closeButtonText);

    /// <summary>
    /// Returns true only when the primary button is chosen; closing or Escape gives None and so
    /// false. An explicit empty primaryButtonText passes the ?? check and is then dropped by
    /// CreateDialog, so the dialog has no primary button and the call can only return false.
    /// </summary>
    public static async Task<bool> ShowConfirmationAsync(
        string title,
        string content,
        XamlRoot xamlRoot,
        string? primaryButtonText = null,
        string? closeButtonText = null,
        CancellationToken cancellationToken = default
    ) {
        closeButtonText ??= DefaultCloseButtonText;
        string confirmButtonText;

        // Uses the same fallback as DefaultCloseButtonText: a lookup that throws falls back to the
        // Messages constant.
        try {
            confirmButtonText = ResourceLoader.GetString("DialogHelper_ConfirmButton");
        }
        catch {
            confirmButtonText = Messages.DialogHelper.ConfirmButton;
        }

        ContentDialogResult result = await ShowAsync(DialogRequest
                .ForConfirmation(title, content, primaryButtonText ?? confirmButtonText, closeButtonText),
            xamlRoot, cancellationToken)
            .ConfigureAwait(false);

        return result == ContentDialogResult.Primary;
    }

    public static Task ShowErrorAsync(
        string title,
        string message,
        XamlRoot xamlRoot,
        CancellationToken cancellationToken = default
    ) {
        // Errors, successes and warnings all render like a plain message with the default close
        // caption.
        return DialogHelper
            .ShowMessageAsync(title, message, xamlRoot, cancellationToken: cancellationToken);
    }

    public static void ShowError(string title, string message, XamlRoot xamlRoot)
        => _ = ShowErrorAsync(title, message, xamlRoot);

    public static Task ShowSuccessAsync(
        string title,
        string message,
        XamlRoot xamlRoot,
        CancellationToken cancellationToken = default
    ) => ShowMessageAsync(title, message, xamlRoot, cancellationToken: cancellationToken);

    public static Task ShowWarningAsync(
        string title,
        string message,
        XamlRoot xamlRoot,
        CancellationToken cancellationToken = default
    ) => ShowMessageAsync(title, message, xamlRoot, cancellationToken: cancellationToken);

    public static void ShowWarning(string title, string message, XamlRoot xamlRoot)
        => _ = ShowWarningAsync(title, message, xamlRoot);

    /// <summary>
    /// The lookups run before any Task exists, because the method is not async, so an exception
    /// from them reaches the caller directly, even through ShowLicenseRequired.
    /// </summary>
    public static Task ShowLicenseRequiredAsync(
        XamlRoot xamlRoot,
        CancellationToken cancellationToken = default
    ) => ShowMessageAsync(
        ResourceLoader.GetString("DialogHelper_LicenseRequiredTitle"),
        ResourceLoader.GetString("DialogHelper_LicenseRequiredContent"),
        xamlRoot, cancellationToken: cancellationToken);

    public static void ShowLicenseRequired(XamlRoot xamlRoot)
        => _ = ShowLicenseRequiredAsync(xamlRoot);

    private static async Task<ContentDialogResult> ShowAsync(
        DialogRequest request,
        XamlRoot xamlRoot,
        CancellationToken cancellationToken
    ) {
        ArgumentNullException.ThrowIfNull(xamlRoot);

        // Checked before waiting for the lock, so an already-cancelled request never queues.
        cancellationToken.ThrowIfCancellationRequested();

        // Without ConfigureAwait(false), a UI-thread caller resumes on the UI thread and the
        // dialog is created there. A cancellation during the wait throws without taking the lock,
        // which is why this line sits outside the try.
        await DialogLock.WaitAsync(cancellationToken);

        try {
            return await PresentAsync(CreateDialog(xamlRoot, request),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally {
            // Runs only after the dialog has closed or presentation has failed, and lets the next
            // queued request proceed.
            DialogLock.Release();
        }
    }

    private static ContentDialog CreateDialog(
        XamlRoot xamlRoot,
        DialogRequest request
    ) {
        ContentDialog dialog = new() {
            XamlRoot = xamlRoot,
            Title = request.Title,
            Content = request.Content,
            CloseButtonText = request.CloseButtonText,
            DefaultButton = request.DefaultButton
        };

        // Whitespace-only captions leave the button unset, so the dialog shows no such button.
        if (!string.IsNullOrWhiteSpace(request.PrimaryButtonText)) {
            dialog.PrimaryButtonText = request.PrimaryButtonText;
        }

        if (!string.IsNullOrWhiteSpace(request.SecondaryButtonText)) {
            dialog.SecondaryButtonText = request.SecondaryButtonText;
        }

        return dialog;
    }

    private static async Task<ContentDialogResult> PresentAsync(
        ContentDialog dialog,
        CancellationToken cancellationToken
    ) {
        cancellationToken.ThrowIfCancellationRequested();

        // Prefers the dispatcher of the dialog's XamlRoot content and falls back to the current
        // thread's dispatcher.
        DispatcherQueue? dispatcherQueue = dialog.XamlRoot?.Content?.DispatcherQueue ??
                                           DispatcherQueue.GetForCurrentThread();

        // When already on the dispatcher thread, or when no dispatcher is found, the dialog is
        // shown directly.
        if (dispatcherQueue is null || dispatcherQueue.HasThreadAccess) {
            return await dialog.ShowAsync();
        }

        // Continuations run asynchronously, so code awaiting this task does not run inline inside
        // the callback on the UI thread.
        TaskCompletionSource<ContentDialogResult> tcs = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        if (!dispatcherQueue.TryEnqueue(async () => {
            // Cancellation is honoured only before the dialog opens; once the dialog is shown, the
            // token does not close it.
            if (cancellationToken.IsCancellationRequested) {
                tcs.TrySetCanceled(cancellationToken);
                return;
            }

            try {
                ContentDialogResult result = await dialog.ShowAsync();
                tcs.TrySetResult(result);
            }
            catch (OperationCanceledException ex) {
                tcs.TrySetCanceled(ex.CancellationToken);
            }
            catch (Exception ex) {
                tcs.TrySetException(ex);
            }
        })) {
            // A refused enqueue surfaces as an InvalidOperationException with a localized message.
            throw new InvalidOperationException(
                ResourceLoader
                    .GetString("DialogHelper_DispatcherQueueError"));
        }

        return await tcs.Task.ConfigureAwait(false);
    }
}
