// Stand-in for the Briraria platform's service modules, settings, crypto, file store and
// licensing: the registrations and types that src/ calls. Only the app settings service does
// real work; there is no licence logic here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography.Client;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services.Caching;
using Briraria.Platform.AppSettings;
using Briraria.Platform.Licensing.Abstractions;
using Briraria.Platform.Licensing.Models;
using Briraria.Platform.Storage.Middleware;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Platform.Storage.Module
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddDeloQueryMiddlewares(this IServiceCollection services,
            string contextNamespace, string contextName, Assembly assembly, IConfiguration configuration) => services;

        public static IServiceCollection AddDeloMutationMiddlewares(this IServiceCollection services,
            IConfiguration configuration) => services;

        public static IServiceCollection AddCommonServices(this IServiceCollection services) => services;

        public static IServiceCollection AddDeloAppSettingsServices(this IServiceCollection services) => services;

        public static IServiceCollection AddProtServices(this IServiceCollection services) => services;

        public static IServiceCollection AddCachingServicesBase(this IServiceCollection services) =>
            services.AddScoped<UserCachingService>();

        public static IServiceCollection AddPreviewServices(this IServiceCollection services) => services;

        public static IServiceCollection AddDefaultDeloBlobServices(this IServiceCollection services) => services;
    }
}

namespace Briraria.Platform.AppCache.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddMemoryCacheServices(this IServiceCollection services) => services;
    }
}

namespace Briraria.Delo.Abstractions.Cfg
{
    public interface IAppSettings
    {
        T Get<T>(string instanceID = "Default") where T : class, new();
        Dictionary<string, T> List<T>() where T : class, new();
        CancellationToken OnChange<T>(T settings) where T : new();
        CancellationToken OnListChange<T>(Dictionary<string, T> settingsList, bool observeItems = false) where T : new();
    }
}

namespace Briraria.Platform.AppSettings
{
    public interface IAppSettingsService
    {
        Task<T> GetAsync<T>(string instanceID) where T : class, new();
        Task<Dictionary<string, T>> GetListAsync<T>() where T : class, new();
    }

    /// <summary>
    /// Settings of type T live in configuration under "AppSettings:{T name}", one child per
    /// instance id.
    /// </summary>
    public class AppSettingsService : IAppSettingsService
    {
        private readonly IConfiguration _configuration;

        public AppSettingsService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<T> GetAsync<T>(string instanceID) where T : class, new()
        {
            return Task.FromResult(Bind<T>(_configuration.GetSection($"AppSettings:{typeof(T).Name}:{instanceID}")));
        }

        public Task<Dictionary<string, T>> GetListAsync<T>() where T : class, new()
        {
            return Task.FromResult(_configuration.GetSection($"AppSettings:{typeof(T).Name}").GetChildren()
                .ToDictionary(section => section.Key, Bind<T>));
        }

        private static T Bind<T>(IConfigurationSection section) where T : new()
        {
            var settings = new T();
            section.Bind(settings);
            return settings;
        }
    }
}

namespace Briraria.Platform.AppSettings.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddAppSettingsServices(this IServiceCollection services) =>
            services.AddSingleton<IAppSettingsService, AppSettingsService>();
    }
}

namespace Briraria.Platform.Fdulz.Abstractions
{
    public interface IFdulzClient
    {
        Task<Stream> DownloadFileAsync(string fileName, bool nodelete);
        Task<string> UploadFileAsync(Stream content, string fileName, long? contentLength = null);
        Task<string> DeleteFileAsync(string fileName);
        Task<string> GetGateAsync();
    }
}

namespace Briraria.Carma.Cryptography.Client
{
    public class SignInfo
    {
    }
}

namespace Briraria.Delo.Platform.Storage.Cryptography
{
    public class CheckCertResult
    {
        public static CheckCertResult Success() => new();
    }

    public interface IEdsHelperService
    {
        Task<bool> CheckCertIsValidAsync(IRefFileEds refFileEds, string content, string signature, IMiddlewareContext context);
        Task<CheckCertResult> CheckCertAsync(IRefFileEds refFileEds, string content, string signature, IMiddlewareContext context);
        Task<SignInfo[]> GetSignInfosAsync(IRefFileEds refFileEds, IMiddlewareContext context);
        Task<bool> HasServerCryptoAsync(CancellationToken cancellationToken = default);
        bool HasServerCrypto();
    }
}

namespace Briraria.Platform.Licensing.Models
{
    public enum LicenseOption
    {
    }

    public class LicenseStatistics
    {
    }

    public class LicenseComplianceCheckResult
    {
        public static LicenseComplianceCheckResult ValidDemoMode(IAppLicenseInfo licenseInfo, LicenseStatistics statistics) => new();
    }
}

namespace Briraria.Platform.Licensing.Abstractions
{
    public interface IAppLicenseInfo
    {
    }

    public interface ILicenseStatistics
    {
    }

    public interface ILicenseComplianceChecker
    {
        Task<LicenseComplianceCheckResult> GetLastCheckResultAsync(CancellationToken cancellationToken = default);
        Task UpdateLastCheckResultAsync(CancellationToken cancellationToken = default);
        Task<bool> CountExceededForPersonalLicenseTypeAsync(LicenseOption option, long? exceptIsnUser = null, CancellationToken cancellationToken = default);
        Task<LicenseStatistics> GetLicenseStatisticsAsync(CancellationToken cancellationToken = default);
    }
}

namespace Briraria.Platform.Licensing.Services
{
    public class AppLicenseInfo : IAppLicenseInfo
    {
    }

    public class LicenseService
    {
    }
}

namespace Briraria.Delo.Platform.Storage.License
{
    public class LicenseStatisticsDelo : ILicenseStatistics
    {
    }

    public class LicenseQueryChecker
    {
    }
}
