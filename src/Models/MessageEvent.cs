using Newtonsoft.Json;

namespace Plugin.App.Models
{
	/// <summary>
	/// Событие шины
	/// </summary>
	public class MessageEvent<T>
	{
		public T Data { get; set; }

		/// <summary>
		/// Reads the message's JSON into Data; a message that is not JSON throws
		/// </summary>
		public static MessageEvent<T> Create(string message) {
			return new MessageEvent<T> { Data = JsonConvert.DeserializeObject<T>(message) };
		}
	}
}
