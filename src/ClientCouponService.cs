/*
 * Wraps the coupon server's HTTP API for the plugin: issuing, redeeming, refunding and looking up
 * coupons, and listing active marketing campaigns. Every coupon and campaign call first gets a
 * bearer token from Auth. Auth reads the token from the shared app cache under "service_token", or
 * posts the terminal's identifiers to fetch a new one. The call then sends its request with that
 * token and a fresh Request-Id. The HTTP client and configuration are rebuilt whenever the remote
 * configuration changes, and the cached token is dropped at that moment. Failures are logged and
 * rethrown to the caller.
 */
using System.Net;
using Clients.General.HttpClient;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;
using LazyCache;
using Plugin.App.Exceptions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.App.Services
{
    /// <summary>
    /// Owns the configuration-change subscription through _disposables; disposing the service stops
    /// later configuration changes from rebuilding the client.
    /// </summary>
    public class ClientCouponService : IClientCouponService, IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// These two fields are replaced together on each configuration change, so they are not
        /// readonly. Requests read them at call time, so a request built after a change uses the
        /// new host and terminal ids.
        /// </summary>
        private IGenericHttpClient _httpClient;
        private PluginConfiguration _configuration;
        private readonly IAppCache _appCache;

        private const string AuthorizationPath = "/api/v1/terminals/auth";
        private const string CouponPath = "/api/v2/coupons";
        private const string GetCouponPath = "/api/v2/coupons/list/plugin";
        private const string GetMarketingCampaignsPath = "/api/v1/MarketingCampaigns/list";
        private const string ReturnCouponPath = "/api/v2/coupons/refund";

        /// <summary>
        /// Holds the configuration subscription until Dispose.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();

        public ClientCouponService(ILogger logger, IGenericHttpClient.Factory factory,
            RemoteConfigurationService<PluginConfiguration> configurationService, IAppCache appCache)
        {
            _logger = logger;
            _appCache = appCache;

            // Runs once with the current configuration before subscribing, so both fields are set
            // before any request can be made.
            InitializeHttpClient(factory, configurationService.Get());

            configurationService.Changed.Subscribe((conf) => InitializeHttpClient(factory, conf)).DisposeWith(_disposables);
        }

        private void InitializeHttpClient(IGenericHttpClient.Factory factory, PluginConfiguration configuration)
        {
            _configuration = configuration;
            // The cached token belongs to the previous host and terminal identifiers, so it is
            // dropped and the next Auth call fetches a new one.
            _appCache.Remove("service_token");

            // Every request built from this client, the auth request included, gives up after 20
            // seconds.
            var options = new HttpClientOptions()
            {
                BaseUrl = _configuration.HostName,
                Timeout = 20.Seconds(),
            };

            _httpClient = factory(options);
        }

        private async Task<string> Auth(CancellationToken token = default)
        {
            // The factory runs only when no unexpired token is cached. It sets the entry's
            // lifetime itself through entity, depending on whether authentication succeeded.
            return await _appCache.GetOrAddAsync("service_token", async (entity) =>
            {
                try
                {
                    var request = new AuthRequest()
                    {
                        TerminalId = _configuration.TerminalId,
                        SalePointId = _configuration.SalePointId,
                        TerminalGroupId = _configuration.TerminalGroupId,
                    };

                    // This is the one request sent without an Authorization header; the terminal,
                    // sale point and terminal group identifiers from the configuration act as the
                    // credentials.
                    var response = await _httpClient.ExecuteAsync<AuthResponse>((r) =>
                    {
                        r.Body = request;
                        r.ContentType = ContentType.Json;
                        r.Method = HttpMethod.Post;
                        r.Path = StringHelper.FormatPath(_configuration.HostName, AuthorizationPath);
                        r.Headers = new Dictionary<string, object>()
                        {
                            { "Request-Id", Guid.NewGuid() }
                        };
                    }, token);

                    if (!response.IsSuccess)
                    {
                        // A failed response gets a 50 ms lifetime so the failure is not kept in
                        // the cache. The throw is then caught below, logged and rethrown to the
                        // caller of Auth.
                        entity.AbsoluteExpirationRelativeToNow = 50.Milliseconds();
                        throw response.Exception;
                    }

                    // Cache the token for 20 minutes less than the server's lifetime so it is
                    // renewed before it can expire mid-request; e.g. ExpiresIn 3600 gives 2400 s
                    // in cache. A lifetime of 40 minutes or less is cached for half of it instead,
                    // e.g. ExpiresIn 1200 gives 600 s.
                    entity.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(Math.Max(response.Body.ExpiresIn - 1200, response.Body.ExpiresIn / 2.0));

                    return response.Body.Token;
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, $"[{{method}}] Auth failed", nameof(Auth));
                    // Also covers exceptions thrown by ExecuteAsync itself, giving them the same
                    // short lifetime before rethrowing, so the next call tries to authenticate
                    // again almost at once.
                    entity.AbsoluteExpirationRelativeToNow = 50.Milliseconds();
                    throw;
                }
            });
        }

        public async Task<Coupon> SendCoupon(CreateCouponRequest coupon, CancellationToken token = default)
        {
            // Stamps the coupon with this terminal's id, overwriting any value the caller set,
            // before it is posted.
            coupon.IssuedTerminalId = _configuration.TerminalId;

            return await SendCouponEvent<Coupon>(coupon, HttpMethod.Post, CouponPath, token);
        }

        public async Task<Coupon> UseCoupon(Guid couponId, IReadOnlyList<UpdateCouponRequest> coupon, CancellationToken token = default)
        {
            // Redeems by PUT to the coupon path with the id appended, sending the whole list of
            // update lines as one JSON body.
            return await SendCouponEvent<Coupon>(coupon, HttpMethod.Put, $"{CouponPath}/{couponId}", token);
        }

        public async Task<Coupon> RefundCoupon(Guid couponId, IReadOnlyList<RefundCouponRequest> coupon, CancellationToken token = default)
        {
            // Refunds by POST to the refund path with the id appended, e.g.
            // /api/v2/coupons/refund/{couponId}, with the list of refund lines as the body.
            return await SendCouponEvent<Coupon>(coupon, HttpMethod.Post, $"{ReturnCouponPath}/{couponId}", token);
        }

        /// <summary>
        /// Shared by issue, redeem and refund: it authenticates, sends the body as JSON with the
        /// given method and path, and returns the deserialized body on success.
        /// </summary>
        private async Task<T> SendCouponEvent<T>(object body, HttpMethod method, string path, CancellationToken token = default) where T : class
        {
            try
            {
                var authToken = await Auth(token);

                var response = await _httpClient.ExecuteAsync<T>((r) =>
                {
                    r.Body = body;
                    r.ContentType = ContentType.Json;
                    r.Method = method;
                    r.Path = StringHelper.FormatPath(_configuration.HostName, path);
                    r.Headers = new Dictionary<string, object>()
                    {
                        { "Authorization", "Bearer " + authToken },
                        { "Request-Id", Guid.NewGuid() }
                    };
                }, token);

                if (response.IsSuccess)
                {
                    return response.Body;
                }

                // A 404 becomes EntityNotFoundException carrying the server's message, so callers
                // can tell a missing coupon from other failures. Any other failure rethrows the
                // response's own exception.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new EntityNotFoundException(response.Exception.Message);
                }

                throw response.Exception;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"[{{method}}] Registration new coupon failed", nameof(SendCoupon));
                throw;
            }
        }

        public async Task<Coupon> GetCoupon(string couponNumber, CancellationToken token = default)
        {
            try
            {
                var authToken = await Auth(token);

                var response = await _httpClient.ExecuteAsync<Coupon>((r) =>
                {
                    r.ContentType = ContentType.NoBody;
                    r.Method = HttpMethod.Get;
                    // The coupon number goes in as the Number query parameter; a GET carries no
                    // body, hence NoBody.
                    r.Path = StringHelper.FormatPath(_configuration.HostName, $"{CouponPath}?Number={couponNumber}");
                    r.Headers = new Dictionary<string, object>()
                    {
                        { "Authorization", "Bearer " + authToken },
                        { "Request-Id", Guid.NewGuid() }
                    };
                }, token);

                if (!response.IsSuccess)
                {
                    throw response.Exception;
                }

                return response.Body;
            }
            catch (Exception e)
            {
                _logger.Error(e, $"[{{method}}] Get coupon failed", nameof(GetCoupon));
                throw;
            }
        }

        public async Task<ICollection<Coupon>> GetCoupons(CancellationToken token = default)
        {
            try
            {
                // Asks for a single page of up to 100000 coupons that are active, not deleted, and
                // in Issued or PartiallyRedeemed status. Only page 1 is requested, so coupons
                // beyond that count are not returned.
                var request = new PaginationRequest<CouponFilters>()
                {
                    Page = 1,
                    PerPage = 100000,
                    Filter = new CouponFilters()
                    {
                        IsActive = true,
                        Status = new Enums.CouponStatus[] { Enums.CouponStatus.Issued, Enums.CouponStatus.PartiallyRedeemed },
                        ShowDeleted = false
                    }
                };

                var authToken = await Auth(token);

                var response = await _httpClient.ExecuteAsync<PaginationResponse<Coupon>>((r) =>
                {
                    r.Body = request;
                    r.ContentType = ContentType.Json;
                    r.Method = HttpMethod.Post;
                    r.Path = StringHelper.FormatPath(_configuration.HostName, GetCouponPath);
                    r.Headers = new Dictionary<string, object>()
                    {
                        { "Authorization", "Bearer " + authToken },
                        { "Request-Id", Guid.NewGuid() }
                    };
                }, token);

                if (!response.IsSuccess)
                {
                    throw response.Exception;
                }

                // Only the Items of the page are handed back to the caller.
                return response.Body.Items;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"[{{method}}] Get coupons failed", nameof(GetCoupons));
                throw;
            }
        }

        public async Task<ICollection<MarketingCampaign>> GetMarketingCampaigns(CancellationToken token = default)
        {
            try
            {
                // Same single-page request shape as GetCoupons, but capped at 100 active,
                // non-deleted campaigns; any further campaigns are not fetched.
                var request = new PaginationRequest<MarketingCampaignFilters>()
                {
                    Page = 1,
                    PerPage = 100,
                    Filter = new MarketingCampaignFilters()
                    {
                        IsActive = true,
                        ShowDeleted = false
                    }
                };

                var authToken = await Auth(token);

                var response = await _httpClient.ExecuteAsync<PaginationResponse<MarketingCampaign>>((r) =>
                {
                    r.Body = request;
                    r.ContentType = ContentType.Json;
                    r.Method = HttpMethod.Post;
                    r.Path = StringHelper.FormatPath(_configuration.HostName, GetMarketingCampaignsPath);
                    r.Headers = new Dictionary<string, object>()
                    {
                        { "Authorization", "Bearer " + authToken },
                        { "Request-Id", Guid.NewGuid() }
                    };
                }, token);

                if (!response.IsSuccess)
                {
                    throw response.Exception;
                }

                return response.Body.Items;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, $"[{{method}}] Get marketing campaigns failed", nameof(GetMarketingCampaigns));
                throw;
            }
        }

        public void Dispose()
        {
            // Ends the configuration subscription, so later configuration changes no longer
            // rebuild the client or clear the token.
            _disposables?.Dispose();
        }
    }
}
