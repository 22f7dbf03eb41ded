/*
 * A campaign as the server lists it, and the filter sent when listing campaigns.
 */
using System;

namespace Plugin.App.Models.Client
{
	/// <summary>
	/// Маркетинговая кампания
	/// </summary>
	public class MarketingCampaign
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public bool IsActive { get; set; }
	}

	public class MarketingCampaignFilters
	{
		public bool IsActive { get; set; }
		public bool ShowDeleted { get; set; }
	}
}
