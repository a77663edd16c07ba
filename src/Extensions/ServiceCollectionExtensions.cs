/*
 * Registers a scoped IHttpContextAccessor, built with Moq, whose HttpContext carries a fixed
 * signed-in user. Tests can then resolve services that read the current user, session id or client
 * addresses without a real request. Each scope gets its own context built from the given userId,
 * islSid and userName.
 */
using System.Collections.Generic;
using System.Net;
using System.Security.Claims;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Moq;

namespace Briraria.Delo.Platform.Storage.Tests.Base.Extensions
{
    public static class ServiceCollectionExtensions
    {

        public static IServiceCollection AddTestHttpContextAccessor(this IServiceCollection services,
            long userId, long islSid, string userName)
        {
            return services.AddScoped<IHttpContextAccessor>(provider =>
            {
                var claims = new List<Claim>
                {
                    new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
                    new Claim("http://schemas.briraria.ru/platform/identity/claims/eossessionid", islSid.ToString()),
                    new Claim(ClaimTypes.Name, userName),

                };

                // The non-empty authentication type makes the identity report IsAuthenticated as
                // true.
                var context = new DefaultHttpContext
                {
                    User = new ClaimsPrincipal(new ClaimsIdentity(claims, "BrirariaSession")),
                };

                context.Connection.LocalIpAddress = IPAddress.Parse("1.1.1.1");
                context.Connection.RemoteIpAddress = IPAddress.Parse("1.1.1.1");
                // Points RequestServices at the scope's provider, so services fetched through the
                // context come from the same scope.
                context.RequestServices = provider;

                var accessor = new Mock<IHttpContextAccessor>();
                accessor.SetupGet(x => x.HttpContext).Returns(context);
                return accessor.Object;

            });
        }



    }
}
