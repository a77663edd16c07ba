// Stand-in for a custom module of the platform: it registers one sample service, so that a run
// can see the module was loaded.
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Samples.Module.Services
{
    public class SampleLogicService
    {
    }
}

namespace Briraria.Delo.Samples.Module.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddSampleLogicServices(this IServiceCollection services) =>
            services.AddSingleton<Services.SampleLogicService>();
    }
}
