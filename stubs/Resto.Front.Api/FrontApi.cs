// Stand-in for the front's plug-in API (Resto.Front.Api), which can't be had here: only the
// members this plug-in uses; the front, or a program playing it, supplies the implementations.
using System;

namespace Resto.Front.Api
{
	/// <summary>
	/// The type the front loads
	/// </summary>
	public interface IFrontPlugin : IDisposable
	{
	}

	/// <summary>
	/// Set by the front before it creates the plug-in
	/// </summary>
	public static class PluginContext
	{
		public static IOperationService Operations { get; set; }
	}

	public interface IOperationService
	{
		IRestaurant GetHostRestaurant();
		ITerminal GetHostTerminal();
	}

	public interface ITerminal
	{
		Guid Id { get; }
		Guid TerminalsGroupId { get; }
		Guid? DepartmentId { get; }
	}

	public interface IRestaurant
	{
	}
}
