/*
 * Coupon shapes exchanged with the server: the coupon with its amount and remaining balance, the
 * bodies for issuing, redeeming and refunding, and the list filter.
 */
using Plugin.App.Enums;
using System;

namespace Plugin.App.Models.Client
{
	/// <summary>
	/// Купон
	/// </summary>
	public class Coupon
	{
		public Guid Id { get; set; }
		public string Number { get; set; }
		public CouponStatus Status { get; set; }
		public bool IsActive { get; set; }
		public Guid IssuedTerminalId { get; set; }
		public Guid MarketingCampaignId { get; set; }
		public decimal Amount { get; set; }
		/// <summary>
		/// In the tests, a coupon of 100 has a balance of 60 after redeeming 30 and 10.
		/// </summary>
		public decimal Balance { get; set; }
	}

	public class CreateCouponRequest
	{
		/// <summary>
		/// The tests expect the issued coupon to carry the configured terminal's id, whatever is
		/// sent here.
		/// </summary>
		public Guid IssuedTerminalId { get; set; }
		public Guid MarketingCampaignId { get; set; }
		public decimal Amount { get; set; }
	}

	/// <summary>
	/// Sum redeemed
	/// </summary>
	public class UpdateCouponRequest
	{
		public decimal Amount { get; set; }
	}

	/// <summary>
	/// Sum given back
	/// </summary>
	public class RefundCouponRequest
	{
		public decimal Amount { get; set; }
	}

	public class CouponFilters
	{
		public bool IsActive { get; set; }
		public CouponStatus[] Status { get; set; }
		public bool ShowDeleted { get; set; }
	}
}
