// Stand-in for the front's plug-in API (Resto.Front.Api), which can't be had here: only the
// members this plug-in uses; the front, or a program playing it, supplies the implementations.
using System;

namespace Resto.Front.Api
{
	public interface IOperationService
	{
		IRestaurant GetHostRestaurant();
	}

	public interface IRestaurant
	{
	}
}
