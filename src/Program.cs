/*
 * Builds a host rooted at the app's directory, adds the rating module and runs until shutdown.
 */
using Microsoft.Extensions.Hosting;
using PublisherBackend.CustomerRating;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddCustomerRating(builder.Configuration);
builder.Build().Run();
