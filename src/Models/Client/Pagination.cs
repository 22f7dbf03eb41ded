/*
 * A page request with page number, page size and a filter of any type, and the items returned.
 */
using System.Collections.Generic;

namespace Plugin.App.Models.Client
{
	public class PaginationRequest<T>
	{
		public int Page { get; set; }
		public int PerPage { get; set; }
		public T Filter { get; set; }
	}

	public class PaginationResponse<T>
	{
		public ICollection<T> Items { get; set; }
	}
}
