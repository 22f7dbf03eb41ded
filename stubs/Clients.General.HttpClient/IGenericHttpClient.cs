// Stand-in for the maker's Clients.General.HttpClient, which can't be had here: one JSON request
// over HTTP and its answer.
using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Clients.General.HttpClient.Interfaces
{
	public interface IGenericHttpClient
	{
		delegate IGenericHttpClient Factory(HttpClientOptions options);

		Task<HttpResponse<T>> ExecuteAsync<T>(Action<HttpRequest> configure, CancellationToken token = default);
	}
}
