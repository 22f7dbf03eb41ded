using Plugin.App.Models.Client;
using System;

namespace Plugin.App.Models
{
	/// <summary>
	/// Купон, ожидающий создания
	/// </summary>
	public class CouponCreate
	{
		public Guid Id { get; set; }
		public CreateCouponRequest Request { get; set; }
	}
}
