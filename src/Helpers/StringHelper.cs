namespace Plugin.App.Helpers
{
	public static class StringHelper
	{
		/// <summary>
		/// Joins host and path with exactly one '/' between them
		/// </summary>
		public static string FormatPath(string host, string path) {
			return host.TrimEnd('/') + "/" + path.TrimStart('/');
		}
	}
}
