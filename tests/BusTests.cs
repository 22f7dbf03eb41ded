/*
 * Tests MessageBusHandler against a RabbitMQ broker on 127.0.0.1. Each test starts a bus,
 * publishes to the topic exchange marketing.events with the message type in the properties and a
 * routing key of route.id. plus a sale point or terminal group id, and then awaits what comes out
 * of CouponHandle or MarketingCampaignHandle. The cases cover both known types, messages that are
 * not JSON or have an unknown type, a settings edit that moves the sale point, a broker that
 * refuses the login at first, and Stop.
 */
using Newtonsoft.Json;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.App.Services;
using RabbitMQ.Client;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Plugin.Tests
{
	public class BusTests
	{
		/// <summary>
		/// The message types whose bodies the tests expect on CouponHandle and
		/// MarketingCampaignHandle.
		/// </summary>
		private const string CouponType = "SyncExternalCommandCouponV2";
		private const string CampaignType = "SyncExternalCommandMarketingCampaignResponse";

		/// <summary>
		/// Publishes to marketing.events with mandatory, again while the broker returns it for want
		/// of a bound queue; tells whether it was routed
		/// </summary>
		internal static bool Publish(string type, Guid routeId, string body, int tries = 100) {
			using var connection = new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnection();
			using var channel = connection.CreateModel();
			// Declaring again is harmless when the exchange already exists with the same type and
			// durability, and it lets publishing start before anything else has declared it.
			channel.ExchangeDeclare("marketing.events", "topic", durable: true);
			// With confirms on, the broker sends basic.return for an unroutable mandatory message
			// before its confirm, so once the wait ends, returned tells whether a queue took the
			// message.
			channel.ConfirmSelect();
			var returned = false;
			channel.BasicReturn += (sender, e) => returned = true;
			// Each returned try is followed by a 100 ms sleep, so the default 100 tries give the
			// bus about 10 seconds to bind its queue.
			for(var i = 0; i < tries; i++, Thread.Sleep(100)) {
				returned = false;
				var properties = channel.CreateBasicProperties();
				properties.Type = type;
				channel.BasicPublish("marketing.events", $"route.id.{routeId}", true, properties, Encoding.UTF8.GetBytes(body));
				// Throws if the broker does not confirm within 5 seconds or nacks the message.
				channel.WaitForConfirmsOrDie(TimeSpan.FromSeconds(5));
				if(!returned)
					return true;
			}
			// Every try was returned, so no queue is bound for this route.
			return false;
		}

		private static async Task<T> Receive<T>(IObservable<MessageEvent<T>> handle, string type, Guid routeId, T data) {
			// ToTask subscribes at once, so the handle is listening before anything is published;
			// if nothing arrives within 10 seconds, the task fails with a TimeoutException.
			var next = handle.FirstAsync().Timeout(TimeSpan.FromSeconds(10)).ToTask();
			Assert.True(Publish(type, routeId, JsonConvert.SerializeObject(data)));
			return (await next).Data;
		}

		private static MessageBusHandler Start(string folder, PluginConfiguration settings) {
			var bus = new MessageBusHandler(new Serilog.LoggerConfiguration().WriteTo.File("/tmp/bus-" + folder.Substring(5) + ".log").CreateLogger(), Support.Settings(folder, settings));
			bus.Start();
			return bus;
		}

		[Fact]
		public async Task CouponAndCampaignEventsComeOutOfTheirHandles() {
			var settings = Support.Local();
			using var bus = Start(Support.NewFolder(), settings);
			var id = Guid.NewGuid();

			// Coupon events use the sale point id as their route and campaign events use the
			// terminal group id.
			Assert.Equal(id, (await Receive(bus.CouponHandle, CouponType, settings.SalePointId, new Coupon { Id = id })).Id);
			Assert.Equal("Autumn", (await Receive(bus.MarketingCampaignHandle, CampaignType, settings.TerminalGroupId, new MarketingCampaign { Name = "Autumn" })).Name);
		}

		[Fact]
		public async Task MessagesThatAreNotJsonOrOfAnUnknownTypeAreDropped() {
			var settings = Support.Local();
			using var bus = Start(Support.NewFolder(), settings);
			var received = new List<object>();
			// Collects from both handles, so anything produced by the bad messages would show up
			// here.
			bus.CouponHandle.Subscribe(e => received.Add(e.Data));
			bus.MarketingCampaignHandle.Subscribe(e => received.Add(e.Data));

			Assert.True(Publish(CouponType, settings.SalePointId, "not json"));
			Assert.True(Publish("SyncExternalCommandUnknown", settings.SalePointId, JsonConvert.SerializeObject(new Coupon())));
			var id = Guid.NewGuid();
			// One queue delivers in publish order, so once this valid coupon arrives, the two
			// messages before it have been handled. Single then shows both were dropped and the
			// handle kept running.
			await Receive(bus.CouponHandle, CouponType, settings.SalePointId, new Coupon { Id = id });

			Assert.Equal(id, Assert.IsType<Coupon>(Assert.Single(received)).Id);
		}

		[Fact]
		public async Task AfterASettingsEditEventsForTheNewSalePointArrive() {
			var folder = Support.NewFolder();
			var settings = Support.Local();
			using var bus = Start(folder, settings);
			// Proves the bus is bound to the first sale point before the settings change.
			await Receive(bus.CouponHandle, CouponType, settings.SalePointId, new Coupon());

			// Nothing but the bus holds the settings service: a collection must not stop its watching.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			settings.SalePointId = Guid.NewGuid();
			// Until the bus rebinds to the new sale point, publishes are returned, and Receive's
			// retries wait for that rebinding.
			Support.Write(folder, settings);

			var id = Guid.NewGuid();
			Assert.Equal(id, (await Receive(bus.CouponHandle, CouponType, settings.SalePointId, new Coupon { Id = id })).Id);
		}

		[Fact]
		public async Task AStartRefusedByTheBrokerIsTriedAgain() {
			var settings = Support.Local();
			(settings.MessageBusLogin, settings.MessageBusPassword) = ("tester-" + settings.TerminalId, "secret");
			using var bus = Start(Support.NewFolder(), settings);
			// Gives the bus's start time to fail before the user exists.
			Thread.Sleep(1000);
			Process.Start("rabbitmqctl", $"-q add_user {settings.MessageBusLogin} secret").WaitForExit();
			Process.Start("rabbitmqctl", $"-q set_permissions {settings.MessageBusLogin} .* .* .*").WaitForExit();

			// 300 tries allow about 30 seconds for the bus to connect again and bind its queue.
			Assert.True(Publish(CouponType, settings.SalePointId, "{}", 300));
			await Receive(bus.CouponHandle, CouponType, settings.SalePointId, new Coupon());
			Process.Start("rabbitmqctl", $"-q delete_user {settings.MessageBusLogin}").WaitForExit();
		}

		[Fact]
		public async Task AfterStopNothingArrives() {
			var settings = Support.Local();
			using var bus = Start(Support.NewFolder(), settings);
			await Receive(bus.CouponHandle, CouponType, settings.SalePointId, new Coupon());

			bus.Stop();

			// A single try that Publish reports as returned shows that no queue is bound after
			// Stop, and the one-second timeout shows the handle emits nothing.
			var next = bus.CouponHandle.FirstAsync().Timeout(TimeSpan.FromSeconds(1)).ToTask();
			Assert.False(Publish(CouponType, settings.SalePointId, JsonConvert.SerializeObject(new Coupon()), 1));
			await Assert.ThrowsAsync<TimeoutException>(() => next);
		}
	}
}
