/*
 * One queued coupon operation: its coupon, its kind, its request as text, and when it was queued.
 */
using Plugin.App.Enums;
using System;

namespace Plugin.App.Models
{
	/// <summary>
	/// Элемент очереди
	/// </summary>
	public class QueueItem
	{
		public Guid Id { get; set; }
		public Guid CouponId { get; set; }
		public QueueType Type { get; set; }
		public string Payload { get; set; }
		public DateTime CreatedAt { get; set; }
	}
}
