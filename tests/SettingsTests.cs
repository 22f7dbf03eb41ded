/*
 * Tests the configuration service against real files in fresh temporary folders. With no file, Get
 * must return defaults and write them to disk. With an existing file, Get reads it, and a later
 * edit to the file must arrive on the Changed stream and in Get.
 */
using Newtonsoft.Json;
using Plugin.App.Models.Client;
using Plugin.App.Services;
using Plugin.Sdk.Models;
using System;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Xunit;

namespace Plugin.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void FirstGetWritesTheDefaultsFromTheTerminal() {
			var folder = Support.NewFolder();
			var terminal = new GeneralTerminalInfo { TerminalsGroupId = Guid.NewGuid(), TerminalId = Guid.NewGuid() };

			var configuration = new PluginConfigurationService(folder, new TestTerminal(), terminal).Get();

			var written = JsonConvert.DeserializeObject<PluginConfiguration>(File.ReadAllText(Path.Combine(folder, Support.SettingsFile)));
			foreach(var settings in new[] { configuration, written }) {
				// The sale point stays empty, while the group and terminal ids come from the
				// GeneralTerminalInfo rather than the TestTerminal.
				Assert.Equal((Guid.Empty, terminal.TerminalsGroupId, terminal.TerminalId), (settings.SalePointId, settings.TerminalGroupId, settings.TerminalId));
				Assert.Equal(("https://couponhub.example", "couponhub.example", 5524), (settings.HostName, settings.MessageBusAddress, settings.MessageBusPort));
			}
		}

		[Fact]
		public async Task AnExistingFileIsReadAndItsEditsAreGivenByChanged() {
			var folder = Support.NewFolder();
			var first = Support.Local("http://127.0.0.1:7001");
			var service = Support.Settings(folder, first);

			Assert.Equal((first.HostName, first.SalePointId), (service.Get().HostName, service.Get().SalePointId));

			// The task subscribes before the file is edited, so the event cannot be missed; the
			// timeout fails the test rather than letting it hang.
			var changed = service.Changed.FirstAsync().Timeout(TimeSpan.FromSeconds(10)).ToTask();
			var edited = Support.Local("http://127.0.0.1:7002");
			Support.Write(folder, edited);

			var given = await changed;
			Assert.Equal((edited.HostName, edited.SalePointId), (given.HostName, given.SalePointId));
			Assert.Equal(edited.HostName, service.Get().HostName);
		}
	}
}
