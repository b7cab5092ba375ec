using Microsoft.AspNetCore.Routing;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// The integration endpoints of the REST API (the catalog on the App's API page).
/// </summary>
public partial class ApiService
{
    private void MapIntegrationEndpoints(IEndpointRouteBuilder app)
    {
    }
}
