using Newtonsoft.Json;
using Plugin.App.Models.Client;
using Plugin.App.Services;
using Plugin.Sdk.Models;
using Resto.Front.Api;
using System;
using System.IO;

namespace Plugin.Tests
{
	/// <summary>
	/// The front's part in the tests: a terminal, and settings files in temporary folders
	/// </summary>
	public class TestTerminal : IOperationService, ITerminal
	{
		public Guid Id { get; } = Guid.NewGuid();
		public Guid TerminalsGroupId { get; } = Guid.NewGuid();
		public Guid? DepartmentId { get; } = Guid.NewGuid();
		public IRestaurant GetHostRestaurant() => null;
		public ITerminal GetHostTerminal() => this;
	}

	public static class Support
	{
		public const string SettingsFile = "coupon_service_conf.json";

		public static string NewFolder() => Directory.CreateTempSubdirectory("plugin-tests-").FullName;

		/// <summary>
		/// Settings of a new terminal, pointing at the local broker and at host
		/// </summary>
		public static PluginConfiguration Local(string host = "http://127.0.0.1:1") => new() {
			HostName = host,
			SalePointId = Guid.NewGuid(),
			TerminalGroupId = Guid.NewGuid(),
			TerminalId = Guid.NewGuid(),
			MessageBusAddress = "127.0.0.1",
			MessageBusPort = 5672,
			MessageBusLogin = "guest",
			MessageBusPassword = "guest"
		};

		public static void Write(string folder, PluginConfiguration configuration) =>
			File.WriteAllText(Path.Combine(folder, SettingsFile), JsonConvert.SerializeObject(configuration));

		public static PluginConfigurationService Settings(string folder, PluginConfiguration configuration) {
			Write(folder, configuration);
			return new PluginConfigurationService(folder, new TestTerminal(), new GeneralTerminalInfo());
		}
	}
}
