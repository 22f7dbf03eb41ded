namespace Plugin.App.Enums
{
	/// <summary>
	/// Coupon state on the server
	/// </summary>
	public enum CouponStatus
	{
		Issued,
		PartiallyRedeemed,
		Redeemed
	}
}
