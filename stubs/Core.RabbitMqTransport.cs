// Stand-in for the Core.RabbitMqTransport library, which no registry serves: publishing and
// consuming JSON messages on RabbitMQ through RabbitMQ.Client, one durable queue per message type.
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Core.RabbitMqTransport;

public enum BusConsumingResult
{
    Completed,
    Ack,
    Success,
    Failed
}

public interface IBusPublisher<in T>
{
    Task Publish(T message, CancellationToken cancellationToken = default);
}

public interface IBusConsumer<in T>
{
    Task<BusConsumingResult> Consume(T message);
}

public static class RabbitMqTransportExtensions
{
    /// <summary>
    /// The queue that carries messages of this type.
    /// </summary>
    public static string QueueName(Type messageType) => messageType.FullName!;

    /// <summary>
    /// One connection to the broker named by the section (HostName, Port, UserName, Password) and a
    /// publisher for every message type.
    /// </summary>
    public static IServiceCollection AddRabbitMqTransport(this IServiceCollection services, IConfiguration section)
    {
        services.AddSingleton(_ => new ConnectionFactory
        {
            HostName = section["HostName"] ?? "localhost",
            Port = section.GetValue("Port", AmqpTcpEndpoint.UseDefaultPort),
            UserName = section["UserName"] ?? ConnectionFactory.DefaultUser,
            Password = section["Password"] ?? ConnectionFactory.DefaultPass,
            DispatchConsumersAsync = true
        }.CreateConnection());
        services.AddSingleton(typeof(IBusPublisher<>), typeof(BusPublisher<>));
        return services;
    }

    /// <summary>
    /// Consumes the queue of TMessage in the background; each message is handled by TConsumer in
    /// its own scope.
    /// </summary>
    public static IServiceCollection AddBusConsumer<TMessage, TConsumer>(this IServiceCollection services)
        where TConsumer : class, IBusConsumer<TMessage>
    {
        services.AddScoped<IBusConsumer<TMessage>, TConsumer>();
        services.AddHostedService<BusConsumerHost<TMessage>>();
        return services;
    }

    internal static void DeclareQueue(this IModel channel, Type messageType)
        => channel.QueueDeclare(QueueName(messageType), durable: true, exclusive: false, autoDelete: false);
}

internal sealed class BusPublisher<T>(IConnection connection) : IBusPublisher<T>
{
    public Task Publish(T message, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var channel = connection.CreateModel();
        channel.DeclareQueue(typeof(T));
        var properties = channel.CreateBasicProperties();
        properties.Persistent = true;
        properties.ContentType = "application/json";
        channel.BasicPublish("", RabbitMqTransportExtensions.QueueName(typeof(T)), properties,
            Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
        return Task.CompletedTask;
    }
}

internal sealed class BusConsumerHost<T>(IConnection connection, IServiceScopeFactory scopes, ILogger<BusConsumerHost<T>> logger)
    : IHostedService, IDisposable
{
    private IModel? _channel;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _channel = connection.CreateModel();
        _channel.DeclareQueue(typeof(T));
        _channel.BasicQos(0, 1, false);
        var consumer = new AsyncEventingBasicConsumer(_channel);
        consumer.Received += HandleAsync;
        _channel.BasicConsume(RabbitMqTransportExtensions.QueueName(typeof(T)), autoAck: false, consumer);
        return Task.CompletedTask;
    }

    private async Task HandleAsync(object sender, BasicDeliverEventArgs delivery)
    {
        var result = BusConsumingResult.Failed;
        try
        {
            var message = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(delivery.Body.Span))!;
            using var scope = scopes.CreateScope();
            result = await scope.ServiceProvider.GetRequiredService<IBusConsumer<T>>().Consume(message);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Message of {Queue} could not be handled", typeof(T).FullName);
        }

        if (result == BusConsumingResult.Failed)
        {
            logger.LogWarning("Message of {Queue} is rejected", typeof(T).FullName);
            _channel!.BasicReject(delivery.DeliveryTag, requeue: false);
        }
        else
        {
            _channel!.BasicAck(delivery.DeliveryTag, multiple: false);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _channel?.Close();
        return Task.CompletedTask;
    }

    public void Dispose() => _channel?.Dispose();
}
