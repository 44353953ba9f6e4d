/*
 * Sits in the HTTP pipeline and handles 401 responses from non-auth endpoints while a user is
 * signed in. On such a response it prompts once for a fresh sign-in, then resends the request with
 * the new bearer token. Request bodies are buffered before the first send so they can be replayed.
 * A static semaphore serializes renewal across all instances, and waiting requests skip the prompt
 * when the token has already changed. BackgroundScope marks an async flow so that its 401s are
 * returned unchanged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RestaurantManagement.WPF.Services;

public sealed class SessionRenewalHandler : DelegatingHandler
{
    // One prompt can serve several queued requests; later ones reuse the renewed token.
    private static readonly SemaphoreSlim Gate = new(1, 1);
    // Background syncs stay quiet instead of prompting for a new session.
    private static readonly AsyncLocal<bool> Background = new();

    /// <summary>
    /// Because the flag is AsyncLocal, only the current async flow and the flows it starts see it.
    /// Restoring the saved previous value lets nested scopes unwind correctly.
    /// </summary>
    private sealed class QuietScope : IDisposable
    {
        private readonly bool _previous = Background.Value;
        public QuietScope() => Background.Value = true;
        public void Dispose() => Background.Value = _previous;
    }

    private readonly Func<Task<bool>> _renew;

    public static IDisposable BackgroundScope() => new QuietScope();

    public SessionRenewalHandler(Func<Task<bool>>? renew = null) =>
        _renew = renew ?? ShowLoginAsync;

    /// <summary>
    /// The window is created through the UI dispatcher, pre-filled with the current staff member.
    /// Only a dialog result of true counts as renewed. SendAsync calls this only after checking
    /// that CurrentUser is not null.
    /// </summary>
    private static async Task<bool> ShowLoginAsync() =>
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var staff = SessionService.Instance.CurrentUser!;
            var login = new Views.LoginView(new ViewModels.LoginViewModel(new HybridDataService())
            {
                StaffMembers = { staff },
                SelectedStaff = staff,
                IsShopConnected = true
            }, allowApplicationExit: false)
            {
                Owner = Application.Current.MainWindow,
                Title = "Session expired — sign in to continue"
            };
            return login.ShowDialog() == true;
        });

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        string? expiredToken = request.Headers.Authorization?.Parameter;
        // Buffering lets the same content be sent a second time on retry.
        if (request.Content is { } content) await content.LoadIntoBufferAsync();
        var response = await base.SendAsync(request, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized
            || (request.RequestUri?.AbsolutePath.StartsWith("/api/auth/") ?? false)
            || SessionService.Instance.CurrentUser is null || Background.Value)
            return response;

        await Gate.WaitAsync(cancellationToken);
        try
        {
            // If the token differs from the one this request sent, another request already renewed
            // it, so no prompt is shown.
            if (SessionService.Instance.AccessToken == expiredToken)
            {
                if (!await _renew()) return response; // Login cancelled or failed.
            }

            // The first response is disposed before retrying. The retry's response is returned
            // as-is, even if it is another 401.
            response.Dispose();
            request.Headers.Authorization =
                new("Bearer", SessionService.Instance.AccessToken);
            return await base.SendAsync(request, cancellationToken);
        }
        finally { Gate.Release(); }
    }
}
