// Stand-in for the Briraria storage platform (storage engine and its code generator): only the
// types and members that src/ calls. The generator is not rebuilt: the "generated" storage is the
// DataContext of this assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using Oracle.EntityFrameworkCore.Infrastructure;
using Oracle.EntityFrameworkCore;

namespace Briraria.Platform.Metadata
{
    public enum HbmProviderType
    {
        SQLServer,
        PostgreSQL,
        Oracle
    }
}

namespace Briraria.Platform.Storage
{
    public class ExtensionDbContextInfo
    {
    }

    public interface IFileStoreCloner
    {
    }

    public static class StorageExtensions
    {
        public static string GetDynamicMetadataPath(this IConfiguration configuration)
        {
            return configuration["Briraria:DynamicMetadataPath"];
        }

        /// <summary>
        /// Registers serviceType as scoped, built as contextType over the provider's options.
        /// </summary>
        public static IServiceCollection AddDbContext(this IServiceCollection services,
            HbmProviderType providerType, string connectionString, Type serviceType, Type contextType,
            Action<IServiceProvider, DbContextOptionsBuilder> optionsAction,
            Action<IRelationalDbContextOptionsBuilderInfrastructure> providerAction)
        {
            return services.AddScoped(serviceType, provider =>
            {
                var builder = new DbContextOptionsBuilder();
                switch (providerType)
                {
                    case HbmProviderType.PostgreSQL:
                        builder.UseNpgsql(connectionString, o => providerAction?.Invoke(o));
                        break;
                    case HbmProviderType.SQLServer:
                        builder.UseSqlServer(connectionString, o => providerAction?.Invoke(o));
                        break;
                    case HbmProviderType.Oracle:
                        builder.UseOracle(connectionString, o => providerAction?.Invoke(o));
                        break;
                    default:
                        throw new NotSupportedException(providerType.ToString());
                }

                optionsAction?.Invoke(provider, builder);
                return Activator.CreateInstance(contextType, builder.Options);
            });
        }
    }
}

namespace Briraria.Delo.Platform.Storage.Module.Helpers
{
    public static class DbContextOptionsHelper
    {
        public static Action<IServiceProvider, DbContextOptionsBuilder> DefaultOptionsAction(
            Action<IServiceProvider, DbContextOptionsBuilder> action)
        {
            return (provider, builder) => action?.Invoke(provider, builder);
        }

        /// <summary>
        /// Turns on the provider's retry-on-failure execution strategy.
        /// </summary>
        public static void DefaultModelBuilderAction(this IRelationalDbContextOptionsBuilderInfrastructure builder,
            HbmProviderType providerType)
        {
            switch (providerType)
            {
                case HbmProviderType.PostgreSQL:
                    ((NpgsqlDbContextOptionsBuilder)builder).EnableRetryOnFailure();
                    break;
                case HbmProviderType.SQLServer:
                    ((SqlServerDbContextOptionsBuilder)builder).EnableRetryOnFailure();
                    break;
                case HbmProviderType.Oracle:
                    ((OracleDbContextOptionsBuilder)builder).ExecutionStrategy(
                        dependencies => new OracleRetryingExecutionStrategy(dependencies));
                    break;
            }
        }
    }
}

namespace Briraria.Delo.Platform.Storage.Helpers
{
    public class AssemblyOptions
    {
        public string AssemblyName { get; set; }
    }

    public class HashContextInfo
    {
        public Type Type { get; set; }
        public int MinPoolSize { get; set; }
        public int MaxPoolSize { get; set; }
        public List<Type> Dependencies { get; set; } = new();
    }

    public class CodeGenerationHelper
    {
        /// <summary>
        /// The storage of this stand-in is already compiled: its assembly and context interface are
        /// returned, with no hashed contexts.
        /// </summary>
        public static (AssemblyOptions, List<Type>, Dictionary<Type, HashContextInfo>) GenerateStorage(
            Dictionary<string, ExtensionDbContextInfo> extensionDbContextInfo, string rootDirectory,
            string dynamicAssemblyPath, string dynamicAssembliesPath, bool isTest, ILoggerFactory loggerFactory,
            List<string> externalTypeMappings)
        {
            return (new AssemblyOptions { AssemblyName = typeof(IDataContext).Assembly.GetName().Name },
                new List<Type> { typeof(IDataContext) }, new Dictionary<Type, HashContextInfo>());
        }

        public void GenerateSatelliteAssemblies(IConfiguration configuration, string dynamicAssemblyPath,
            bool isTest, ILoggerFactory loggerFactory)
        {
        }
    }
}

namespace Briraria.Delo.Platform.Storage.Helpers.Rights
{
    public static class AbsoluteRightDelo { public static void Init() { } }
    public static class TechRightDelo { public static void Init() { } }
    public static class CardRightDelo { public static void Init() { } }
    public static class StreamScanRightDelo { public static void Init() { } }
    public static class SubSystemDelo { public static void Init() { } }
}

namespace Briraria.Delo.Platform.Storage.Extensions
{
    public static class EnumerableExtensions
    {
        public static bool NullableAny<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }
    }
}

namespace Briraria.Platform.Storage.Blob
{
    public class BlobDbOptions
    {
        public HbmProviderType ProviderType { get; set; }
        public string ConnectionString { get; set; }
    }

    public interface IBusinessBlobApi
    {
    }
}

namespace Briraria.Platform.Storage.Middleware
{
    public interface IMiddlewareContext
    {
    }
}
