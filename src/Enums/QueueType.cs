namespace Plugin.App.Enums
{
	/// <summary>
	/// Coupon operation of a queue item
	/// </summary>
	public enum QueueType
	{
		Create,
		Use,
		Refund
	}
}
