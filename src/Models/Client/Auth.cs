using System;

namespace Plugin.App.Models.Client
{
	/// <summary>
	/// Terminal sign-in
	/// </summary>
	public class AuthRequest
	{
		public Guid TerminalId { get; set; }
		public Guid SalePointId { get; set; }
		public Guid TerminalGroupId { get; set; }
	}

	/// <summary>
	/// Bearer token and its lifetime in seconds
	/// </summary>
	public class AuthResponse
	{
		public string Token { get; set; }
		public int ExpiresIn { get; set; }
	}
}
