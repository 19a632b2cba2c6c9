/*
 * Resolves a customer's public identifier. The phone and email types look the customer up through
 * the GetCustomers query. Any other type returns the given CustomerId unchanged and marked as
 * successful.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using PublisherBackend.CustomerManagement.Contracts.GetCustomers;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerRating.Management.Winners.RetrievePublicCustomerId;

public class QueryHandler(IMediator mediator) : IRequestHandler<Query, ResultElement>
{
    public async Task<ResultElement> Handle(Query request, CancellationToken cancellationToken)
    {
        string value;
        var isSuccess = true;
        switch (request.CustomerIdentifierType)
        {
            case CustomerIdentifierType.Phone:
            {
                var customer = (await mediator.Send(new PublisherBackend.CustomerManagement.Contracts.GetCustomers.Query(request.PublisherId, [request.CustomerId], null),
                    cancellationToken)).FirstOrDefault();
                // Success needs a customer that was found and has both a phone code and a number;
                // otherwise Value is an empty string.
                isSuccess = customer != null && !string.IsNullOrEmpty(customer.PhoneCode) &&
                            !string.IsNullOrEmpty(customer.PhoneNumber);
                // The leading plus is stripped from the code and added back once, so a code of +1
                // or 1 with the number 5550100 gives +15550100 in both cases.
                value = isSuccess ? string.Join("", "+", customer.PhoneCode.TrimStart('+'), customer.PhoneNumber) : string.Empty;
                
                break;
            }
            case CustomerIdentifierType.Email:
            {
                var customer = (await mediator.Send(new PublisherBackend.CustomerManagement.Contracts.GetCustomers.Query(request.PublisherId, [request.CustomerId], null),
                    cancellationToken)).FirstOrDefault();
                // The email type succeeds only when the customer exists and has a non-empty email.
                isSuccess = customer != null && !string.IsNullOrEmpty(customer.Email);
                value = isSuccess ? customer.Email : string.Empty;
                break;
            }

            default:
                value = request.CustomerId;
                break;
        }

        return new ResultElement(isSuccess, value);
    }
}
