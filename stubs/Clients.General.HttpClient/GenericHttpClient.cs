// Stand-in for GenericHttpClient of the maker's Clients.General.HttpClient, which can't be had
// here: real HTTP through System.Net.Http with Newtonsoft JSON.
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Clients.General.HttpClient
{
	public class GenericHttpClient : IGenericHttpClient
	{
		private readonly System.Net.Http.HttpClient _client;

		public GenericHttpClient(HttpClientOptions options) {
			_client = new System.Net.Http.HttpClient { BaseAddress = new Uri(options.BaseUrl), Timeout = options.Timeout };
		}

		/// <summary>
		/// A non-2xx answer or a request that fails to send gives IsSuccess false and the exception
		/// </summary>
		public async Task<HttpResponse<T>> ExecuteAsync<T>(Action<HttpRequest> configure, CancellationToken token = default) {
			var request = new HttpRequest();
			configure(request);
			try {
				using var message = new HttpRequestMessage(request.Method, request.Path);
				if(request.ContentType == ContentType.Json)
					message.Content = new StringContent(JsonConvert.SerializeObject(request.Body), Encoding.UTF8, "application/json");
				foreach(var header in request.Headers ?? new())
					message.Headers.TryAddWithoutValidation(header.Key, header.Value?.ToString());

				using var answer = await _client.SendAsync(message, token);
				var text = await answer.Content.ReadAsStringAsync();
				if(!answer.IsSuccessStatusCode)
					return new HttpResponse<T> {
						StatusCode = answer.StatusCode,
						Exception = new HttpRequestException($"{(int)answer.StatusCode} {answer.StatusCode}: {text}")
					};
				return new HttpResponse<T> { IsSuccess = true, StatusCode = answer.StatusCode, Body = JsonConvert.DeserializeObject<T>(text) };
			}
			catch(Exception exception) {
				return new HttpResponse<T> { Exception = exception };
			}
		}
	}
}
