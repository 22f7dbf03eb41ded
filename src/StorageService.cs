using System;
using LiteDB;
using Newtonsoft.Json;

using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Client;

namespace Plugin.App.Services
{
	/// <summary>
	/// Локальное хранилище
	/// </summary>
	public class StorageService : IStorageService
	{

		private readonly LiteDatabase _db;

		/// <summary>
		/// Создаёт экземпляр хранилища
		/// </summary>
		/// <param name="connectionString">Строка подключения</param>
		public StorageService(string connectionString) {
			// One database instance stays open until Dispose. Every collection property reads from
			// it.
			_db = new LiteDatabase(connectionString);
		}

		/// <summary>
		/// Купоны
		/// </summary>
		public ILiteCollection<Coupon> Coupons => _db.GetCollection<Coupon>("coupons");

		/// <summary>
		/// Кампании
		/// </summary>
		public ILiteCollection<MarketingCampaign> Campaigns => _db.GetCollection<MarketingCampaign>("campaigns");

		/// <summary>
		/// Купоны на создание
		/// </summary>
		public ILiteCollection<Models.CouponCreate> CouponCreates => _db.GetCollection<Models.CouponCreate>("new_coupons");

		/// <summary>
		/// Очередь действий
		/// </summary>
		public ILiteCollection<Models.QueueItem> Queue => _db.GetCollection<Models.QueueItem>("queue");

		/// <summary>
		/// Поместить в очередь
		/// </summary>
		/// <param name="request">Тело запроса</param>
		/// <param name="couponId">Идентификатор купона</param>
		/// <param name="type">Тип операции</param>
		/// <typeparam name="T">Тип тела запроса</typeparam>
		/// <returns>Элемент очереди</returns>
		public Models.QueueItem Enqueue<T>(T request, Guid couponId, QueueType type)
		{
			// Payload is stored as JSON text so requests of any type fit one collection. Each call
			// creates a new Id, so enqueuing the same request twice gives two items. CreatedAt is
			// in UTC.
			var item = new Models.QueueItem {
				Id = Guid.NewGuid(),
				CouponId = couponId,
				Type = type,
				Payload = JsonConvert.SerializeObject(request),
				CreatedAt = DateTime.UtcNow,
			};

			Queue.Insert(item);

			return item;
		}

		/// <summary>
		/// Освобождает ресурсы БД
		/// </summary>
		public void Dispose() {
			// Collections obtained earlier cannot be used after this.
			_db.Dispose();
		}

	}

}
