/*
 * Checks that a coupon plugin, built on a test terminal with a settings file matching that
 * terminal's ids, accepts a published bus command while alive.
 */
using Plugin.App;
using Resto.Front.Api;
using System;
using Xunit;

namespace Plugin.Tests
{
	public class PluginTests
	{
		[Fact]
		public void CreatingThePluginBindsTheBusForTheTerminalUntilDispose() {
			var terminal = new TestTerminal();
			PluginContext.Operations = terminal;
			var settings = Support.Local();
			(settings.SalePointId, settings.TerminalGroupId, settings.TerminalId) = (terminal.DepartmentId.Value, terminal.TerminalsGroupId, terminal.Id);
			Support.Write(AppContext.BaseDirectory, settings);

			using(new CouponPlugin())
				Assert.True(BusTests.Publish("SyncExternalCommandCouponV2", settings.SalePointId, "{}"));

			// Once the plugin is disposed, the same publish must fail.
			Assert.False(BusTests.Publish("SyncExternalCommandCouponV2", settings.SalePointId, "{}", 1));
		}
	}
}
