/*
 * Settings the plug-in reads: the coupon server's host, the ids it signs in with, and the message
 * bus address, port and credentials.
 */
using System;

namespace Plugin.App.Models.Client
{
	/// <summary>
	/// Settings of coupon_service_conf.json
	/// </summary>
	public class PluginConfiguration
	{
		public string HostName { get; set; }
		/// <summary>
		/// In the bus tests, coupon events are routed by this id and campaign events by
		/// TerminalGroupId.
		/// </summary>
		public Guid SalePointId { get; set; }
		public Guid TerminalGroupId { get; set; }
		public Guid TerminalId { get; set; }
		public string MessageBusLogin { get; set; }
		public string MessageBusAddress { get; set; }
		public string MessageBusPassword { get; set; }
		public int MessageBusPort { get; set; }
	}
}
