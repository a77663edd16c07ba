// Stand-in for the platform modules' controllers that TestStartup mounts: the GraphQL endpoint
// runs a posted request as the signed-in user; the others are empty.
using System.IO;
using System.Security.Claims;
using System.Threading.Tasks;
using Briraria.Delo.Platform.Storage.Constants;
using Briraria.Delo.Platform.Storage.Middlewares;
using Briraria.Delo.Platform.Storage.Services.Caching;
using Briraria.Platform.GraphQL.Services.TestsSupport;
using GraphQL;
using GraphQL.Transport;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.GraphQL.Module.Areas.Gql.Controllers
{
    [ApiController]
    [Route("api/gql")]
    public class GqlController : ControllerBase
    {
        [HttpPost]
        public async Task<IActionResult> PostAsync()
        {
            var services = HttpContext.RequestServices;
            var serializer = services.GetRequiredService<IGraphQLTextSerializer>();
            var request = serializer.Deserialize<GraphQLRequest>(await new StreamReader(Request.Body).ReadToEndAsync());
            var user = await services.GetRequiredService<UserCachingService>()
                .GetUserAsync(long.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)));
            var executor = new TestExecutor(services) { User = User };
            executor.UserData["DELO_CONTEXT"] =
                new DeloContext(user, null, null, ExtProtOperationType.None, false, executor.UserData);
            var result = await executor.ExecuteAsync(request.Query, request.Variables, false, false);
            return Content(serializer.Serialize(result), "application/json");
        }
    }
}

namespace Briraria.Delo.Platform.Storage.Module.Areas.Controllers
{
    public class ExtProtController : ControllerBase
    {
    }

    public class UserSettingsController : ControllerBase
    {
    }
}

namespace Briraria.Platform.AppSettings.Module.Areas.Controllers
{
    public class DeloAppSettingsController : ControllerBase
    {
    }
}
