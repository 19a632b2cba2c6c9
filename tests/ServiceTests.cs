/*
 * Starts the built service as a separate dotnet process against a RabbitMQ broker on localhost and
 * checks that it runs its scheduled task and consumes its queues. The child's standard output is
 * collected line by line and polled until the scheduled query has appeared twice. Then each
 * message type's queue is inspected. The process tree is killed whether or not the assertions
 * pass.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Core.RabbitMqTransport;
using PublisherBackend.CustomerRating.AcceptCustomerRating.Calculation.RabbitMQ;
using RabbitMQ.Client;
using static PublisherBackend.CustomerRating.Tests.HostFixture;
using BalanceUpdated = PublisherBackend.CustomerManagement.Events.Balance.CustomerBalanceUpdated.EventIn;
using BalancesUpdated = PublisherBackend.CustomerManagement.Events.Balance.CustomersBalancesUpdated.EventIn;
using ByWinnersList = PublisherBackend.CustomerRating.RecalculateWinners.BasedOnBalance.ByWinnersList.Event;

namespace PublisherBackend.CustomerRating.Tests;

[Collection(nameof(HostFixture))]
public class ServiceTests
{
    /// <summary>
    /// Message types whose queues must each report consumers; queue names come from
    /// RabbitMqTransportExtensions.QueueName.
    /// </summary>
    private static readonly Type[] Messages = [typeof(CustomerRatingEvent), typeof(BalanceUpdated), typeof(BalancesUpdated), typeof(ByWinnersList)];

    [Fact]
    public async Task Program_ConsumesItsQueuesAndRunsProcessTaskOnItsInterval()
    {
        // A one-second interval makes the scheduled task repeat quickly, and logging EF Core
        // commands at Information writes each SQL statement to stdout so the test can count runs.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PublisherBackend.CustomerRating.dll"))
        {
            RedirectStandardOutput = true,
            Environment =
            {
                ["Scheduler__ProcessTaskInterval"] = "00:00:01",
                ["Logging__LogLevel__Microsoft.EntityFrameworkCore.Database.Command"] = "Information"
            }
        };
        var output = new ConcurrentQueue<string>();
        using var connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
        using var channel = connection.CreateModel();
        using var program = Process.Start(start)!;
        // The handler runs off the test thread, hence the concurrent queue; a null line is stored
        // as an empty string.
        program.OutputDataReceived += (_, line) => output.Enqueue(line.Data ?? "");
        program.BeginOutputReadLine();
        try
        {
            // Two "FROM ratings" statements in the output mean the scheduled task has run at least
            // twice.
            await WaitFor(() => Task.FromResult(output.Count(x => x.Contains("FROM ratings")) >= 2), 60);
            // A passive declare fails when the queue does not exist instead of creating it, so a
            // missing queue fails the test; each existing queue must report at least two
            // consumers.
            Assert.All(Messages, x => Assert.True(
                channel.QueueDeclarePassive(RabbitMqTransportExtensions.QueueName(x)).ConsumerCount >= 2));
        }
        finally
        {
            // Kill(true) ends the whole process tree, so no service process is left holding the
            // queues.
            program.Kill(true);
        }
    }
}
