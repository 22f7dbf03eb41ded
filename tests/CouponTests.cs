/*
 * Tests ClientCouponService against the local coupon server: the class shares one server process,
 * and some tests start their own on a free URL. Each client is built the way the plug-in builds
 * it, with settings from a fresh folder. The cases follow a coupon through issue, lookup,
 * redemption and refund. They check that refused calls throw without changing the coupon, that a
 * failed sign-in is not kept, that tokens of 1200 seconds work, that only active campaigns are
 * listed, and that a settings edit redirects the next call.
 */
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Exceptions;
using Plugin.App.Models.Client;
using Plugin.App.Services;
using Clients.General.HttpClient;
using Serilog.Core;
using System;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Xunit;

namespace Plugin.Tests
{
	public class CouponTests : IClassFixture<CouponServerProcess>
	{
		private readonly CouponServerProcess _server;

		public CouponTests(CouponServerProcess server) {
			_server = server;
		}

		/// <summary>
		/// Joined as the plug-in joins it
		/// </summary>
		private static ClientCouponService Client(PluginConfigurationService settings) =>
			new(Logger.None, options => new GenericHttpClient(options), settings, new CachingService());

		/// <summary>
		/// Hands back the configuration so a test can compare results with the configured terminal
		/// id.
		/// </summary>
		private ClientCouponService Client(out PluginConfiguration configuration) {
			configuration = Support.Local(_server.Url);
			return Client(Support.Settings(Support.NewFolder(), configuration));
		}

		[Fact]
		public async Task IssueLookUpRedeemAndRefund() {
			using var client = Client(out var settings);
			var campaign = Guid.NewGuid();

			var issued = await client.SendCoupon(new CreateCouponRequest { IssuedTerminalId = Guid.NewGuid(), MarketingCampaignId = campaign, Amount = 100 });
			// The coupon carries the configured terminal id, not the random one sent, and its
			// balance equals the 100 issued.
			Assert.Equal((settings.TerminalId, campaign, CouponStatus.Issued, 100m), (issued.IssuedTerminalId, issued.MarketingCampaignId, issued.Status, issued.Balance));
			Assert.Equal(issued.Id, (await client.GetCoupon(issued.Number)).Id);

			var part = await client.UseCoupon(issued.Id, new[] { new UpdateCouponRequest { Amount = 30 }, new UpdateCouponRequest { Amount = 10 } });
			// 30 + 10 = 40 is redeemed, so 100 − 40 leaves 60 and the coupon is partially
			// redeemed.
			Assert.Equal((CouponStatus.PartiallyRedeemed, 60m), (part.Status, part.Balance));
			Assert.Contains(await client.GetCoupons(), c => c.Id == issued.Id);

			var rest = await client.UseCoupon(issued.Id, new[] { new UpdateCouponRequest { Amount = 60 } });
			Assert.Equal((CouponStatus.Redeemed, 0m), (rest.Status, rest.Balance));
			// Once the balance reaches 0 and the coupon is Redeemed, GetCoupons no longer lists
			// it.
			Assert.DoesNotContain(await client.GetCoupons(), c => c.Id == issued.Id);

			var refunded = await client.RefundCoupon(issued.Id, new[] { new RefundCouponRequest { Amount = 25 } });
			// Refunding 25 onto a balance of 0 gives 25, below the amount of 100, so the coupon is
			// partially redeemed and listed again.
			Assert.Equal((CouponStatus.PartiallyRedeemed, 25m), (refunded.Status, refunded.Balance));
			Assert.Contains(await client.GetCoupons(), c => c.Id == issued.Id);
		}

		[Fact]
		public async Task RefusedCallsThrowAndChangeNothing() {
			using var client = Client(out _);
			// An unknown id gets a 404 from the server, which surfaces as EntityNotFoundException.
			await Assert.ThrowsAsync<EntityNotFoundException>(() => client.UseCoupon(Guid.NewGuid(), new[] { new UpdateCouponRequest { Amount = 1 } }));

			var coupon = await client.SendCoupon(new CreateCouponRequest { Amount = 10 });
			// 11 is more than the balance of 10, so the server refuses it, and the lookup below
			// shows the coupon unchanged.
			await Assert.ThrowsAsync<HttpRequestException>(() => client.UseCoupon(coupon.Id, new[] { new UpdateCouponRequest { Amount = 11 } }));
			var after = await client.GetCoupon(coupon.Number);
			Assert.Equal((CouponStatus.Issued, 10m), (after.Status, after.Balance));

			// For an unknown number, the test expects HttpRequestException, not the
			// EntityNotFoundException that UseCoupon gives for an unknown id.
			await Assert.ThrowsAsync<HttpRequestException>(() => client.GetCoupon("no-such-number"));
		}

		[Fact]
		public async Task AFailedSignInIsNotKeptOnceTheServerListens() {
			// Nothing listens on this URL yet, so the first call's sign-in fails.
			var url = CouponServerProcess.FreeUrl();
			using var client = Client(Support.Settings(Support.NewFolder(), Support.Local(url)));
			await Assert.ThrowsAsync<HttpRequestException>(() => client.GetCoupons());

			using var server = new CouponServerProcess(url);
			// The same client then reaches a fresh server on that URL, so the call succeeds and
			// the list is empty.
			Assert.Empty(await client.GetCoupons());
		}

		[Fact]
		public async Task ATokenOfTwentyMinutesOrLessStillSignsIn() {
			// This server issues tokens that last 1200 seconds instead of the default 3600.
			using var server = new CouponServerProcess(CouponServerProcess.FreeUrl(), "--expires-in 1200");
			using var client = Client(Support.Settings(Support.NewFolder(), Support.Local(server.Url)));
			Assert.Empty(await client.GetCoupons());
		}

		[Fact]
		public async Task OnlyActiveCampaignsAreListed() {
			using var client = Client(out _);
			// Expects exactly one campaign from campaigns.json: the active one with this name.
			var campaign = Assert.Single(await client.GetMarketingCampaigns());
			Assert.Equal(("Spring gift coupons", true), (campaign.Name, campaign.IsActive));
		}

		[Fact]
		public async Task ASettingsEditSendsTheNextCallToTheNewServer() {
			var folder = Support.NewFolder();
			var settings = Support.Settings(folder, Support.Local(_server.Url));
			using var client = Client(settings);
			var coupon = await client.SendCoupon(new CreateCouponRequest { Amount = 5 });

			using var second = new CouponServerProcess();
			// Subscribes before the file is written so the change is not missed; awaiting it
			// ensures the edit has been read before the next call.
			var changed = settings.Changed.FirstAsync().Timeout(TimeSpan.FromSeconds(10)).ToTask();
			Support.Write(folder, Support.Local(second.Url));
			await changed;

			// The second server has never seen this coupon, so its absence shows the call went to
			// the new URL.
			Assert.DoesNotContain(await client.GetCoupons(), c => c.Id == coupon.Id);
		}
	}
}
