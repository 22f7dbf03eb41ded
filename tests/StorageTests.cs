/*
 * Checks that each Enqueue adds one item holding the coupon id, the type and the request as JSON,
 * and that items survive reopening the same file.
 */
using Plugin.App.Enums;
using Plugin.App.Models.Client;
using Plugin.App.Services;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Plugin.Tests
{
	public class StorageTests
	{
		[Fact]
		public void EnqueueAddsAnItemPerCallThatOutlivesTheStore() {
			var file = Path.Combine(Support.NewFolder(), "store.db");
			var couponId = Guid.NewGuid();
			using(var storage = new StorageService(file)) {
				var item = storage.Enqueue(new UpdateCouponRequest { Amount = 5 }, couponId, QueueType.Use);

				var stored = Assert.Single(storage.Queue.FindAll());
				Assert.Equal((item.Id, couponId, QueueType.Use, "{\"Amount\":5.0}"), (stored.Id, stored.CouponId, stored.Type, stored.Payload));

				storage.Enqueue(new RefundCouponRequest { Amount = 2 }, couponId, QueueType.Refund);
				Assert.Equal(2, storage.Queue.Count());
			}

			using(var reopened = new StorageService(file))
				Assert.Equal(new[] { QueueType.Use, QueueType.Refund }, reopened.Queue.FindAll().Select(i => i.Type).OrderBy(t => t));
		}
	}
}
