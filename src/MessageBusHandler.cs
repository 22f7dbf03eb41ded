/*
 * Connects to a RabbitMQ broker with settings from the remote configuration service and passes
 * incoming messages on as coupon or marketing campaign events through two Rx subjects. ConnectToMq
 * declares a durable topic exchange and a server-named queue, binds it to routing keys built from
 * the sale point and terminal group ids, and starts a consumer. Start runs that connect in the
 * background and retries it. A configuration change runs Stop and then ConnectToMq with the new
 * settings. The connection, channel and consumer fields are shared by ConnectToMq and Stop, so
 * Stop has to run before a reconnect replaces them.
 */
using System;
using System.Text;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using ReactiveUI;
using Serilog;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json;

namespace Plugin.App.Services {
	/// <summary>
	/// Обработчик сообщений
	/// </summary>
	public class MessageBusHandler : IMessageBusHandler {
		/// <summary>
		/// Replaced on every configuration change; ConnectToMq reads it afresh each time it builds
		/// a factory.
		/// </summary>
		private PluginConfiguration _pluginConfiguration;
		private readonly ILogger _logger;

		public MessageBusHandler(ILogger logger, RemoteConfigurationService<PluginConfiguration> pluginConfiguration) {
			_pluginConfiguration = pluginConfiguration.Get();
			_logger = logger;
			// _disposable is declared further down, but field initializers run before the
			// constructor body, so it is not null here; Dispose ends this subscription.
			pluginConfiguration.Changed.Subscribe(ChangeConfigurationPlugin).DisposeWith(_disposable);
		}
		private readonly CompositeDisposable _disposable = new CompositeDisposable();
		/// <summary>
		/// Subject.OnNext calls observers synchronously inside ConsumerOnReceived, so an exception
		/// thrown by a subscriber reaches its catch and the message is nacked.
		/// </summary>
		public IObservable<MessageEvent<Coupon>> CouponHandle => _couponSubject.AsObservable();
		public IObservable<MessageEvent<MarketingCampaign>> MarketingCampaignHandle => _marketingCampaignSubject.AsObservable();

		private IConnection _rabbitMqConnection;
		private IModel _channel;
		private IDisposable _connecting;

		private IConnectionFactory _connectionFactory;
		private readonly string _exchangeName = "marketing.events";
		private readonly string _exchangeType = "topic";
		/// <summary>
		/// Formatted with an id, e.g. a Guid G gives "route.id.G".
		/// </summary>
		private readonly string _salePointRoutingKey = "route.id.{0}";
		private readonly string _terminalGroupRoutingKey = "route.id.{0}";
		private EventingBasicConsumer _consumer;
		private readonly ISubject<MessageEvent<Coupon>> _couponSubject = new Subject<MessageEvent<Coupon>>();
		private readonly ISubject<MessageEvent<MarketingCampaign>> _marketingCampaignSubject = new Subject<MessageEvent<MarketingCampaign>>();


		/// <summary>
		/// Connects on the task pool so the caller is not blocked by the network handshake. A failure
		/// is logged; a broker that can't be reached or refuses the login is tried again every 10
		/// seconds until Stop.
		/// </summary>
		public void Start() {
			_connecting = Observable.FromAsync(async () => {
				ConnectToMq();
			}, RxApp.TaskpoolScheduler)
			.RetryWhen(errors => errors
				.Do(ex => _logger.Error(ex, "[{service}.{method}] error: {message}", nameof(MessageBusHandler), nameof(Start), ex.Message))
				.TakeWhile(ex => ex is BrokerUnreachableException)
				.Delay(10.Seconds(), RxApp.TaskpoolScheduler))
			.Subscribe();
		}

		/// <summary>
		/// Because Stop disposes _connecting first, a retry loop left from Start is abandoned, and
		/// the reconnect here is a single attempt whose failure is only logged.
		/// </summary>
		private void ChangeConfigurationPlugin(PluginConfiguration config) {
			_pluginConfiguration = config;
			try {
				Stop();
				ConnectToMq();
			}
			catch(Exception ex) {
				_logger.Warning(ex, "[{service}.{method}] error: {message}", nameof(MessageBusHandler), nameof(ChangeConfigurationPlugin), ex.Message);
			}
		}

		private void ConnectToMq() {
			// A new factory is built on each connect so that changed address, login or ids take
			// effect; automatic recovery retries a dropped connection every 10 seconds.
			_connectionFactory = new ConnectionFactory {
				HostName = _pluginConfiguration.MessageBusAddress,
				UserName = _pluginConfiguration.MessageBusLogin,
				Password = _pluginConfiguration.MessageBusPassword,
				Port = _pluginConfiguration.MessageBusPort,
				VirtualHost = "/",
				ClientProperties = {
					{ "SalePointId", _pluginConfiguration.SalePointId.ToString() },
					{ "TerminalGroupId", _pluginConfiguration.TerminalGroupId.ToString() },
					{ "TerminalId", _pluginConfiguration.TerminalId.ToString() }
				},
				NetworkRecoveryInterval = 10.Seconds(),
				AutomaticRecoveryEnabled = true,
				ClientProvidedName = $"plugin-{_pluginConfiguration.TerminalId}"
			};

			_rabbitMqConnection = _connectionFactory.CreateConnection();
			// Raised when one of the connection's event handlers throws; the error is only logged.
			_rabbitMqConnection.CallbackException += CallbackException;

			// If the connection is not open, no channel, queue or consumer is created.
			if(_rabbitMqConnection.IsOpen) {
				_logger.Information("[{method}] RabbitMQ {server} connection opened", nameof(ConnectToMq), _pluginConfiguration.MessageBusAddress);

				_channel = _rabbitMqConnection.CreateModel();
				_channel.ExchangeDeclare(_exchangeName, _exchangeType, durable: true);

				// With no arguments the client declares a server-named, exclusive, auto-delete
				// queue, so it lives only as long as this connection and keeps nothing published
				// while disconnected.
				var q = _channel.QueueDeclare();
				_channel.QueueBind(q.QueueName, _exchangeName, string.Format(_salePointRoutingKey, _pluginConfiguration.SalePointId));
				_channel.QueueBind(q.QueueName, _exchangeName, string.Format(_terminalGroupRoutingKey, _pluginConfiguration.TerminalGroupId));

				_consumer = new EventingBasicConsumer(_channel);
				_consumer.Registered += ConsumerOnRegistered;
				_consumer.Received += ConsumerOnReceived;

				// autoAck is false, so each delivery is acknowledged or rejected by hand in
				// ConsumerOnReceived.
				_channel.BasicConsume(q.QueueName, false, _consumer);
			}
		}

        private void CallbackException(object sender, CallbackExceptionEventArgs @event) {
            _logger.WithoutSentry().Error(@event.Exception, "[{class}.{method}] Connection failed: {details}", nameof(MessageBusHandler), nameof(ConnectToMq), JsonConvert.SerializeObject(@event.Detail));
        }

		private void ConsumerOnRegistered(object sender, ConsumerEventArgs e) {
			_logger.Warning("[{method}] {@e}", nameof(ConsumerOnRegistered), e.ConsumerTags);
		}

		private void ConsumerOnReceived(object sender, BasicDeliverEventArgs @event) {
			try {
				_logger.Information("[{class}.{method}] [{type}] {exchange}:{routingKey}", nameof(MessageBusHandler),nameof(ConsumerOnReceived), @event.BasicProperties.Type,@event.Exchange ,@event.RoutingKey);
				var msg = Encoding.UTF8.GetString(@event.Body.ToArray());
				// Dispatch is by the message's Type property; any other type is logged and acked
				// without being published.
				switch(@event.BasicProperties.Type) {
					case "SyncExternalCommandMarketingCampaignResponse":
						_marketingCampaignSubject.OnNext(MessageEvent<MarketingCampaign>.Create(msg));
						break;
					case "SyncExternalCommandCouponV2":
						_couponSubject.OnNext(MessageEvent<Coupon>.Create(msg));
						break;
					default:
						break;
				}
				_logger.Information("[DEBUG] [{class}.{method}] {msg}", nameof(MessageBusHandler), nameof(ConsumerOnReceived), msg);
				// multiple is false, so only this one delivery is acknowledged.
				_channel.BasicAck(@event.DeliveryTag, false);
			}
			catch(Exception ex) {
				_logger.Error(ex, "[{class}.{method}] {@ex}", nameof(MessageBusHandler), nameof(ConsumerOnReceived), ex);
				// requeue is false, so a message that fails to parse or to be handled is not
				// redelivered.
				_channel.BasicNack(@event.DeliveryTag, false, false);
			}
		}

		public void Dispose() {
			Stop();
			// After this, configuration changes no longer trigger a reconnect.
			_disposable?.Dispose();
		}

		/// <summary>
		/// Ends what Start began: a pending connect is given up, the consumer's handlers are
		/// detached, then the channel and an open connection are closed.
		/// </summary>
		public void Stop() {
			_connecting?.Dispose();
			if(_consumer != null) {
				_consumer.Registered -= ConsumerOnRegistered;
				_consumer.Received -= ConsumerOnReceived;
			}

			if(_rabbitMqConnection != null)
				_rabbitMqConnection.CallbackException -= CallbackException;

			_channel?.Close();
			// Closing is skipped when the connection is already closed.
			if(_rabbitMqConnection?.IsOpen ?? false)
				_rabbitMqConnection?.Close();
		}
	}
}
