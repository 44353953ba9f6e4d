/*
 * Adds headers to each outgoing HTTP request as a DelegatingHandler. The shop id from one callback
 * goes into X-Shop-Id. When a second callback is given, its token becomes a Bearer Authorization
 * header. Both callbacks run on every send, so each request picks up the current values.
 */
using System.Net.Http.Headers;

namespace RestaurantManagement.Shared.Services;

public class TenantHeaderHandler : DelegatingHandler
{
    private readonly Func<string> _getShopId;
    private readonly Func<string>? _getAccessToken;

    public TenantHeaderHandler(Func<string> getShopId, Func<string>? getAccessToken = null)
    {
        _getShopId = getShopId;
        _getAccessToken = getAccessToken;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, 
        CancellationToken cancellationToken)
    {
        var shopId = _getShopId();
        // A null or empty shop id leaves any existing X-Shop-Id header as it is.
        if (!string.IsNullOrEmpty(shopId))
        {
            // Removing first keeps a single X-Shop-Id value when the same request passes through
            // again, since Add would append a second value.
            if (request.Headers.Contains("X-Shop-Id")) // Prevent duplication if re-sent
            {
                request.Headers.Remove("X-Shop-Id");
            }
            request.Headers.Add("X-Shop-Id", shopId);
        }

        var token = _getAccessToken?.Invoke();
        // A null or empty token, or no token callback at all, leaves the Authorization header
        // unchanged.
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return await base.SendAsync(request, cancellationToken);
    }
}
