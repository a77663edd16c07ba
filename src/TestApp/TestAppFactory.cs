/*
 * Builds a host for a given startup class on the in-memory test server, applying an optional
 * service configuration delegate alongside the startup's own registrations.
 */
using System;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Briraria.Delo.Platform.Storage.Tests.Base.TestApp
{
    public class TestAppFactory<TStartup> : WebApplicationFactory<TStartup>
        where TStartup : class
    {
        private Action<IServiceCollection> _configureServices;
        public TestAppFactory(Action<IServiceCollection> configureServices = null)
        {
            this._configureServices = configureServices;

            if (_configureServices == null)
            {
                // A no-op default lets CreateHostBuilder pass the delegate to ConfigureServices
                // without a null check.
                this._configureServices = services => { };
            }
        }

        protected override IHostBuilder CreateHostBuilder()
        {
            // UseTestServer swaps the real server for an in-memory one that the factory's clients
            // call directly.
            return Host.CreateDefaultBuilder()
                .ConfigureWebHostDefaults(x => x
                .ConfigureServices(_configureServices)
                .UseStartup<TStartup>()
                .UseTestServer());
        }
    }

}
