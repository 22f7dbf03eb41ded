// Stand-in for the models of the maker's Clients.General.HttpClient, which can't be had here.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace Clients.General.HttpClient.Models
{
	public enum ContentType
	{
		NoBody,
		Json
	}

	public class HttpRequest
	{
		public object Body { get; set; }
		public ContentType ContentType { get; set; }
		public HttpMethod Method { get; set; }
		public string Path { get; set; }
		public Dictionary<string, object> Headers { get; set; }
	}

	public class HttpResponse<T>
	{
		public bool IsSuccess { get; set; }
		public T Body { get; set; }
		public HttpStatusCode StatusCode { get; set; }
		public Exception Exception { get; set; }
	}
}

namespace Clients.General.HttpClient.Models.Configurations
{
	public class HttpClientOptions
	{
		public string BaseUrl { get; set; }
		public TimeSpan Timeout { get; set; }
	}
}
