using MediatR;
using Newtonsoft.Json.Serialization;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerRating.DeleteCustomerRating;

/// <summary>
/// Request to delete winners rating accepted
/// </summary>
public sealed record Command(List<Guid> RatingAcceptId) : IRequest;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;

    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    protected override Task Handle(Command request, CancellationToken cancellationToken)
    {
        // With no ids there is nothing to delete; the joined list would give IN (''), which is no
        // uuid.
        if (request.RatingAcceptId.Count == 0)
        {
            return Task.CompletedTask;
        }

        var resolver = new SnakeCaseNamingStrategy();
        // The column name is derived from the command property via snake case, so renaming
        // RatingAcceptId also renames the column the delete targets.
        var identifier = resolver.GetPropertyName(nameof(DeleteCustomerRating.Command.RatingAcceptId), false);
        // The ids are joined into a quoted list.
        var customersIds = string.Join("','", request.RatingAcceptId);
        var query =
            $"DELETE FROM rating_accept_customers " +
            $"WHERE {identifier} IN ('{customersIds}')";
        
        
        return _dbContext.ExecuteRawSqlAsync(query);
    }
}
