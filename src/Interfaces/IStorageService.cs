/*
 * Exposes LiteDB collections for coupons, campaigns, pending creations and queued operations.
 * Enqueue adds a request of any type as one queue item for a coupon and operation.
 */
using LiteDB;
using Plugin.App.Enums;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using System;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Local store and queue
	/// </summary>
	public interface IStorageService : IDisposable
	{
		ILiteCollection<Coupon> Coupons { get; }
		ILiteCollection<MarketingCampaign> Campaigns { get; }
		ILiteCollection<CouponCreate> CouponCreates { get; }
		ILiteCollection<QueueItem> Queue { get; }
		QueueItem Enqueue<T>(T request, Guid couponId, QueueType type);
	}
}
