namespace Plugin.App.Helpers
{
	public static class StringHelper
	{
		/// <summary>
		/// Joins host and path with exactly one '/' between them
		/// </summary>
		public static string FormatePath(string host, string path) {
			return host.TrimEnd('/') + "/" + path.TrimStart('/');
		}
	}
}
