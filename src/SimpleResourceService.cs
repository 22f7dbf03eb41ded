/*
 * Loads the SDK's WPF resources on construction, always with the light theme.
 */
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Services
{
	public class SimpleResourceService : ResourceService
	{
		public SimpleResourceService() {
			Load();
		}

		protected override bool IsDarkTheme => false;
	}
}
