// Stand-in for the extensions of the maker's Plugin.Sdk, which can't be had here.
using Serilog;
using System;
using System.Reactive.Disposables;

namespace Plugin.Sdk.Extensions
{
	public static class SdkExtensions
	{
		public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);

		public static TimeSpan Milliseconds(this int value) => TimeSpan.FromMilliseconds(value);

		/// <summary>
		/// Adds the item to the disposables and returns it
		/// </summary>
		public static IDisposable DisposeWith(this IDisposable item, CompositeDisposable disposables) {
			disposables.Add(item);
			return item;
		}

		/// <summary>
		/// There is no error-report service here: the logger's events are only marked as not for one
		/// </summary>
		public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("Sentry", false);
	}
}
