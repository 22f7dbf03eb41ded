using Plugin.App.Models;
using Plugin.App.Models.Client;
using System;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Coupon and campaign events from the message bus
	/// </summary>
	public interface IMessageBusHandler : IDisposable
	{
		IObservable<MessageEvent<Coupon>> CouponHandle { get; }
		IObservable<MessageEvent<MarketingCampaign>> MarketingCampaignHandle { get; }
		void Start();
		void Stop();
	}
}
