/*
 * Builds the plug-in's services when the front creates it and releases them on Dispose. It reads
 * the host terminal's department, group and terminal ids through PluginContext.Operations and
 * passes them, with the assembly's folder, to the settings service. The coupon client and the
 * message bus share that settings service and the logger. The bus is started at the end of
 * construction.
 */
using Clients.General.HttpClient;
using LazyCache;
using Plugin.App.Services;
using Plugin.Sdk.Models;
using Resto.Front.Api;
using Serilog;
using Serilog.Core;
using System.IO;

namespace Plugin.App
{
	/// <summary>
	/// The class the front creates: joins the plug-in's services and starts the bus. Settings, store
	/// and log lie beside the plug-in's assembly.
	/// </summary>
	public class CouponPlugin : IFrontPlugin
	{
		private readonly Logger _logger;
		private readonly StorageService _storage;
		private readonly ClientCouponService _couponService;
		private readonly MessageBusHandler _messageBus;

		public CouponPlugin() {
			// The folder of the plug-in's assembly, where the log, the store and the settings are
			// kept.
			var folder = Path.GetDirectoryName(typeof(CouponPlugin).Assembly.Location);
			_logger = new LoggerConfiguration().WriteTo.File(Path.Combine(folder, "coupon_plugin.log")).CreateLogger();
			// PluginContext.Operations must be set before construction, or this line throws a
			// NullReferenceException.
			var terminal = PluginContext.Operations.GetHostTerminal();
			var configuration = new PluginConfigurationService(folder, PluginContext.Operations, new GeneralTerminalInfo {
				RestaurantDepartmentId = terminal.DepartmentId,
				TerminalsGroupId = terminal.TerminalsGroupId,
				TerminalId = terminal.Id
			});
			_storage = new StorageService(Path.Combine(folder, "coupon_service.db"));
			// The service gets a factory that builds an HTTP client from the options it passes in,
			// not one ready-made client.
			_couponService = new ClientCouponService(_logger, options => new GenericHttpClient(options), configuration, new CachingService());
			_messageBus = new MessageBusHandler(_logger, configuration);
			_messageBus.Start();
			new SimpleResourceService();
		}

		/// <summary>
		/// Disposal runs in the reverse order of creation, so the logger goes last, after every
		/// service that was given it.
		/// </summary>
		public void Dispose() {
			_messageBus.Dispose();
			_couponService.Dispose();
			_storage.Dispose();
			_logger.Dispose();
		}
	}
}
