/*
 * Supplies the plugin configuration through the SDK's remote configuration service. It names the
 * JSON settings file and builds a default configuration whose ids come from the front's terminal
 * info, with a fixed message bus host, login and port.
 */
using Plugin.App.Models.Client;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using System;

namespace Plugin.App.Services
{
	public class PluginConfigurationService : RemoteConfigurationService<PluginConfiguration>
	{

		private readonly GeneralTerminalInfo _generalTerminalInfo;
		private readonly IOperationService _operationService;

		/// <summary>
		/// The settings file lies in the given folder; the defaults come from the front's terminal.
		/// </summary>
		public PluginConfigurationService(string folder, IOperationService operationService, GeneralTerminalInfo generalTerminalInfo) : base(folder) {
			_operationService = operationService;
			_generalTerminalInfo = generalTerminalInfo;
		}

		protected override string ConfigFileName => "coupon_service_conf.json";

		protected override PluginConfiguration GetDefaultConfig() {
			_operationService.GetHostRestaurant();
			var config = new PluginConfiguration {
				HostName = "https://couponhub.example",
				SalePointId = _generalTerminalInfo.RestaurantDepartmentId ?? Guid.Empty,
				TerminalGroupId = _generalTerminalInfo.TerminalsGroupId,
				TerminalId = _generalTerminalInfo.TerminalId,
				MessageBusLogin = "coupon-service",
				MessageBusAddress = "couponhub.example",
				MessageBusPassword = "<MESSAGE_BUS_PASSWORD>",
				MessageBusPort = 5524
			};
			return config;
		}
	}
}
