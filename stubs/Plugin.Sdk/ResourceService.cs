// Stand-in for ResourceService of the maker's Plugin.Sdk.Wpf: WPF does not run here, so Load only
// records which theme's resources it would load.
namespace Plugin.Sdk.Wpf.Services
{
	public abstract class ResourceService
	{
		protected abstract bool IsDarkTheme { get; }

		public string LoadedTheme { get; private set; }

		public void Load() {
			LoadedTheme = IsDarkTheme ? "Dark" : "Light";
		}
	}
}
