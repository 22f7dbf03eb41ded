// Stand-in for GeneralTerminalInfo of the maker's Plugin.Sdk, which can't be had here.
using System;

namespace Plugin.Sdk.Models
{
	public class GeneralTerminalInfo
	{
		public Guid? RestaurantDepartmentId { get; set; }
		public Guid TerminalsGroupId { get; set; }
		public Guid TerminalId { get; set; }
	}
}
