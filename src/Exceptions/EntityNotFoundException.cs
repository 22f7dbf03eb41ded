using System;

namespace Plugin.App.Exceptions
{
	/// <summary>
	/// The server knows no such entity (404)
	/// </summary>
	public class EntityNotFoundException : Exception
	{
		public EntityNotFoundException(string message) : base(message) {
		}
	}
}
