/*
 * Configures the test web app. It loads controllers from four module assemblies and lifts request
 * body and form size limits so large uploads are not rejected. When TestUserOptions allows, it
 * signs each request in as a fixed test user before endpoints run.
 */
using System.Reflection;

using Briraria.Delo.GraphQL.Module.Areas.Gql.Controllers;
using Briraria.Delo.Platform.Storage.Module.Areas.Controllers;
using Briraria.Platform.AppSettings.Module.Areas.Controllers;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace Briraria.Delo.Platform.Storage.Tests.Base.TestApp
{
    public class TestStartup
    {

        public void ConfigureServices(IServiceCollection services)
        {

            // Each controller type only locates its assembly; AddApplicationPart below makes the
            // controllers in those assemblies routable.
            var gqlModule = typeof(GqlController).Assembly;
            var deloAppSettingsModule = typeof(DeloAppSettingsController).Assembly;
            var userSettingsModule = typeof(UserSettingsController).Assembly;
            var extProtModule = typeof(ExtProtController).Assembly;

            //ASP.NET Core 3.0 specific code
            services.AddControllers()
                .AddApplicationPart(gqlModule)
                .AddApplicationPart(deloAppSettingsModule)
                .AddApplicationPart(userSettingsModule)
                .AddApplicationPart(extProtModule);

            //Filter Max size of body request
            services.Configure<IISServerOptions>(options =>
            {
                // Null means no request body size limit; the same is set for Kestrel below.
                options.MaxRequestBodySize = null;
            });

            services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
            {
                options.Limits.MaxRequestBodySize = null;
            });

            //Set request form limit
            services.Configure<FormOptions>(x =>
            {
                // Multipart bodies may be up to uint.MaxValue bytes, about 4 GiB, instead of the
                // default form limit.
                x.MultipartBodyLengthLimit = uint.MaxValue;
            });

            services.AddLogging(builder =>
            {
                builder.AddDebug();
            });

            services.AddLocalization(o => { o.ResourcesPath = "Localization"; });

            services.AddRazorPages(options => { });

            // TryAdd keeps any TestUserOptions registered before this point, so tests can replace
            // the default user 3611 or turn the test user off.
            services.TryAddSingleton(new TestUserOptions
            {
                UserId = 3611,
                UseTestUser = true
            });
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {

            app.UseDeveloperExceptionPage();

            app.UseStaticFiles();

            app.UseRouting();

            var opts = app.ApplicationServices.GetService<TestUserOptions>();
            // The null check covers a container with no TestUserOptions; requests then run with no
            // injected user.
            if (opts?.UseTestUser == true)
            {
                // Sits after UseRouting and before UseEndpoints so controllers and pages see the
                // replaced User on each request.
                app.Use(async (context, next) =>
                {
                    context.User = TestsSetupBase.CreatePrincipal(opts.UserId);
                    await next();
                });
            }

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapRazorPages();
            });

        }
    }

}
