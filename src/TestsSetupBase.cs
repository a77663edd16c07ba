/*
 * Base class for storage integration tests. It builds a dependency-injection container from
 * appsettings.json, generated storage and GraphQL assemblies and mock services, then seeds the
 * database with provider-specific SQL scripts. A test fixture calls one of the OneTimeSetUpBase
 * overloads first. That call either fills ServiceProvider or sets ProviderNotConfigured and
 * returns early. Tests then call RunFunctionInDbContextBaseAsync, which runs test code in a fresh
 * scope and by default rolls back its transaction afterwards. The static _rightsInit flag is
 * shared by every instance in the process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using Briraria.Delo.Abstractions.Cfg;
using Briraria.Delo.GraphQL.Module.Custom;
using Briraria.Delo.Platform.Storage.Cryptography;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Helpers;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.License;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Module;
using Briraria.Delo.Platform.Storage.Module.Helpers;
using Briraria.Platform.AppCache.Extensions;
using Briraria.Platform.AppSettings.Extensions;
using Briraria.Platform.Fdulz.Abstractions;
using Briraria.Platform.GraphQL.Services.Configuration;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.Mutations;
using Briraria.Platform.Licensing.Abstractions;
using Briraria.Platform.Licensing.Services;
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage;
using Briraria.Delo.Platform.Storage.Tests.Base.License;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Moq;
using NUnit.Framework;

namespace Briraria.Delo.Platform.Storage.Tests.Base
{
    /// <summary>
    /// Derived fixtures pass the database provider to the constructor. That provider selects the
    /// connection string, the script folder, the pool-size syntax and how seed scripts are
    /// executed.
    /// </summary>
    public abstract class TestsSetupBase
    {
        /// <summary>
        /// Set only by the constructor and read throughout setup. Only SQLServer, PostgreSQL and
        /// Oracle get a script folder from Path.
        /// </summary>
        protected HbmProviderType ProviderType;

        /// <summary>
        /// True when no connection string exists for this fixture and provider; setup then stops
        /// before ServiceProvider is assigned.
        /// </summary>
        public bool ProviderNotConfigured { get; private set; }

        /// <summary>
        /// Names the folder under Data/ that holds this provider's scripts, e.g. PostgreSQL reads
        /// Data/PostgreSQL/adddata.sql; any other provider value throws NotSupportedException.
        /// </summary>
        public string Path
        {
            get
            {
                switch (ProviderType)
                {
                    case HbmProviderType.SQLServer:
                        return "SQLServer";

                    case HbmProviderType.PostgreSQL:
                        return "PostgreSQL";

                    case HbmProviderType.Oracle:
                        return "Oracle";

                    default:
                        throw new NotSupportedException(ProviderType.ToString());
                }
            }
        }

        /// <summary>
        /// Assert.Ignore throws NUnit's ignore exception, so the test ends as ignored instead of
        /// failing on the null ServiceProvider left by an unconfigured provider.
        /// </summary>
        public void AssertIfProviderNotConfigured()
        {
            if (ProviderNotConfigured)
            {
                Assert.Ignore($@"Provider not configured: {ProviderType}");
            }
        }

        public TestsSetupBase(HbmProviderType providerType = HbmProviderType.SQLServer)
        {
            ProviderType = providerType;
        }

        /// <summary>
        /// Root container, assigned near the end of the full OneTimeSetUpBase overload; it stays
        /// null if setup returned early.
        /// </summary>
        public IServiceProvider ServiceProvider;

        /// <summary>
        /// Static, so it guards the rights Init calls for every fixture in the process; later
        /// setups skip them.
        /// </summary>
        static bool _rightsInit = false;

        /// <summary>
        /// Builds an authenticated principal for tests: a NameIdentifier claim holds userId and an
        /// optional session claim holds islSid. The non-empty "Cookie" authentication type makes
        /// the identity report itself as authenticated. E.g. CreatePrincipal(5, 10) gives claims
        /// with values "5" and "10".
        /// </summary>
        public static ClaimsPrincipal CreatePrincipal(
          long userId,
          long? islSid = null)
        {
            var claims = new List<Claim>()
      {
        new(
          ClaimTypes.NameIdentifier,
          userId.ToString())
      };
            // The session claim is added only when a value is passed; CreatePrincipal(5) has the
            // NameIdentifier claim alone.
            if (islSid.HasValue)
                claims.Add(new Claim(
                    "http://schemas.briraria.ru/platform/identity/claims/eossessionid",
                    islSid.Value.ToString()));
            return new ClaimsPrincipal(new ClaimsIdentity[1]
            {
        new(claims, "Cookie")
            });
        }

        /// <summary>
        /// Runs func with services and the data context from a new scope. The default wraps the
        /// call in a transaction that is always rolled back, so tests leave no rows behind.
        /// </summary>
        protected async Task RunFunctionInDbContextBaseAsync(
          Func<IServiceProvider, IDataContext, Task> func,
          bool useTransactionWithRollback = true)
        {
            AssertIfProviderNotConfigured();

            // A new scope per call gives func its own scoped IDataContext, which is disposed when
            // the method returns.
            using var scope = ServiceProvider.CreateScope();
            var localServiceProvider = scope.ServiceProvider;
            var db = localServiceProvider
              .GetRequiredService<IDataContext>();
            // The transaction is opened inside the context's execution strategy so that a retrying
            // strategy, if configured, can replay the whole delegate, transaction included.
            await db.Database.CreateExecutionStrategy().ExecuteAsync(
                async () =>
                {
                    if (useTransactionWithRollback)
                    {
                        await using var tran = await db.Database
                            .BeginTransactionAsync();
                        try
                        {
                            await func(localServiceProvider, db);
                        }
                        finally
                        {
                            // The rollback sits in finally, so changes are discarded whether func
                            // succeeds or throws; an exception from func still propagates
                            // afterwards.
                            await tran.RollbackAsync();
                        }
                    }
                    else
                    {
                        // Without the transaction, whatever func saves stays in the database for
                        // later tests.
                        await func(localServiceProvider, db);
                    }
                });
        }

        /// <summary>
        /// Overload with no configuration changes; it passes an empty configuration action.
        /// </summary>
        public void OneTimeSetUpBase(
          IServiceCollection services,
          Action<IServiceCollection> addServices,
          bool isCustomQueries,
          bool isMainData,
          string aliasName,
          bool useArMetadata,
          bool useLogging,
          params string[] dataSql)
        {
            OneTimeSetUpBase(services, addServices, _ => { }, isCustomQueries,
              isMainData, aliasName, useArMetadata, useLogging, dataSql);
        }

        /// <summary>
        /// Overload that turns off AR metadata generation mode.
        /// </summary>
        public void OneTimeSetUpBase(
          IServiceCollection services,
          Action<IServiceCollection> addServices,
          Action<IConfigurationBuilder> addConfiguration,
          bool isCustomQueries,
          bool isMainData,
          string aliasName,
          bool useArMetadata,
          bool useLogging,
          params string[] dataSql)
        {
            OneTimeSetUpBase(services, addServices, addConfiguration, isCustomQueries,
              isMainData, aliasName, useArMetadata, useLogging, false, dataSql);
        }

        /// <summary>
        /// Overload that keeps the existing database instead of recreating it.
        /// </summary>
        public void OneTimeSetUpBase(
          IServiceCollection services,
          Action<IServiceCollection> addServices,
          Action<IConfigurationBuilder> addConfiguration,
          bool isCustomQueries,
          bool isMainData,
          string aliasName,
          bool useArMetadata,
          bool useLogging,
          bool arMetadataGeneration,
          params string[] dataSql)
        {
            OneTimeSetUpBase(services, addServices, addConfiguration, isCustomQueries,
              isMainData, aliasName, useArMetadata, useLogging, arMetadataGeneration, false, dataSql);
        }

        /// <summary>
        /// Full setup. It loads configuration and returns early if no connection string exists. It
        /// then generates the storage and GraphQL assemblies, registers contexts and services,
        /// builds ServiceProvider, and optionally recreates and seeds the database. The dataSql
        /// entries are script names without extension, run in the given order.
        /// </summary>
        public void OneTimeSetUpBase(
          IServiceCollection services,
          Action<IServiceCollection> addServices,
          Action<IConfigurationBuilder> addConfiguration,
          bool isCustomQueries,
          bool isMainData,
          string aliasName,
          bool useArMetadata,
          bool useLogging,
          bool arMetadataGeneration,
          bool ensureCreated,
          params string[] dataSql)
        {
            // The five rights Init calls run only on the first setup in the process.
            if (!_rightsInit)
            {
                AbsoluteRightDelo.Init();
                TechRightDelo.Init();
                CardRightDelo.Init();
                StreamScanRightDelo.Init();
                SubSystemDelo.Init();
                _rightsInit = true;
            }

            var localizerFactory = new Mock<IStringLocalizerFactory>();
            var mockStringLocalizer = new Mock<IStringLocalizer>();

            // Create returns the same mock localizer for any base name and location.
            localizerFactory
            .Setup(f => f.Create(It.IsAny<string>(), It.IsAny<string>()))
            .Returns(mockStringLocalizer.Object);
            // appsettings.json is required, and the Development file is optional and overrides it.
            // Sources added by addConfiguration come later, so they override both.
            IConfigurationBuilder builder = new ConfigurationBuilder()
              .AddJsonFile("appsettings.json")
              .AddJsonFile("appsettings.Development.json", true);
            addConfiguration?.Invoke(builder);
            IConfigurationRoot configuration = builder.Build();

            // Key is aliasName + runtime namespace + ":" + provider. E.g. alias "" in namespace
            // X.Tests with SQLServer looks up ConnectionStrings "X.Tests:SQLServer". If it is
            // missing, the fixture is marked unconfigured and nothing is registered.
            if (string.IsNullOrEmpty(configuration.GetConnectionString(
                    $"{aliasName}{GetType().Namespace}:{ProviderType}")))
            {
                ProviderNotConfigured = true;
                return;
            }

            // Throws only when ArValuesAdd.hbm.xml is missing and useArMetadata is set; in
            // generation mode the check is skipped so the file can be produced.
            if (!File.Exists(System.IO.Path.Combine(configuration.GetDynamicMetadataPath(),
                    "ArValuesAdd.hbm.xml")) & useArMetadata && !arMetadataGeneration)
            {
                throw new InvalidOperationException(
                    "ArValuesAdd.hbm.xml not found. Run Briraria.Delo.Platform.Storage.Tests.ArValuesTests.GenerationTests");
            }

            // StorageTest:IgnoreModule has three cases. Absent skips module loading, true ignores
            // the test, and false loads the sample module from ModulePath.
            var checkCustomModule = configuration.GetValue<bool?>(
              "StorageTest:IgnoreModule");

            if (checkCustomModule != null)
            {
                if (checkCustomModule.Value) 
                    Assert.Ignore("Ignore CustomModuleTests");
                var modules = configuration.GetValue<string>(
                  "StorageTest:ModulePath");
                if (string.IsNullOrEmpty(modules))
                {
                    throw new InvalidOperationException(
                      "StorageTest:ModulePath для теста кастомного модуля не задан.");

                }
                // The module's AddSampleLogicServices(IServiceCollection) is found by reflection
                // and invoked statically on the same collection. If the type or method is not
                // found, the chained call throws NullReferenceException.
                Assembly.LoadFrom(System.IO.Path.Combine(
                  modules,
                  "Briraria.Delo.Samples.Module.dll"))
                  .GetType(
                    "Briraria.Delo.Samples.Module.Extensions.ServiceCollectionExtensions")
                .GetMethod("AddSampleLogicServices", new[]
                {
          typeof (IServiceCollection)
                })
                .Invoke(null, new object[1]
                {
          services
                });
            }

            services.AddSingleton<IConfiguration>(configuration);

            // One console logger factory serves code generation and, when useLogging is set, EF
            // Core logging.
            var loggerFactory = LoggerFactory.Create(builder => { builder.AddConsole(); });
            var dynamicAssemblyPath = configuration.GetValue<string>(
              "Briraria:DynamicAssemblyPath");
            var rootDirectory = System.IO.Path.GetDirectoryName(
              Assembly.GetExecutingAssembly().Location);

            var dynamicAssembliesPath = configuration.GetDynamicMetadataPath();
            var extensionDbContextInfo = configuration
              .GetSection("Briraria:ExtensionDbContexts")
              .Get<Dictionary<string, ExtensionDbContextInfo>>();

            var externalTypeMappings = configuration.GetSection("Briraria:ExternalTypeMappings")
                .Get<List<string>>();

            // Generates the storage assembly and returns three things. They are its options, the
            // context types to register, and a dictionary of additional contexts with pool sizes
            // and dependency types.
            var (assemblyOptions, assemblyContexts, hashContext) =
              CodeGenerationHelper.GenerateStorage(
                extensionDbContextInfo, rootDirectory,
                    dynamicAssemblyPath, dynamicAssembliesPath, true,
                    loggerFactory, externalTypeMappings);

            var localizationMetadataConfig = configuration.GetSection("Briraria:Localization");

            if (localizationMetadataConfig != null)
            {
                // Satellite assemblies are generated into the same dynamic assembly path used for
                // the storage assembly.
                var localizationHelper = new CodeGenerationHelper();
                localizationHelper.GenerateSatelliteAssemblies(configuration, dynamicAssemblyPath, true, loggerFactory);
            }

            // Resolves the generated DataContext by assembly-qualified name; it is registered
            // below as the implementation of IDataContext.
            var type = Type.GetType("Briraria.Delo.Platform.Storage.Model.DataContext, " + assemblyOptions.AssemblyName);

            var connectionString = configuration
              .GetConnectionString($"{aliasName}{GetType().Namespace}:{ProviderType}");
            // Blob storage uses the same provider and connection string as the main context.
            services.Configure<Briraria.Platform.Storage.Blob.BlobDbOptions>(options =>
            {
                options.ProviderType = ProviderType;
                options.ConnectionString = connectionString;
            });
            services.AddDbContext(
              ProviderType,
              connectionString,
              typeof(IDataContext), type,
              DbContextOptionsHelper
                .DefaultOptionsAction((_, optionsBuilder) =>
                {
                    // SQL logging goes to the console only when the fixture asks for it.
                    if (useLogging)
                    {
                        optionsBuilder.UseLoggerFactory(loggerFactory);
                        optionsBuilder.LogTo(Console.WriteLine, LogLevel.Information);
                    }
                }),
              builder => { builder.DefaultModelBuilderAction(ProviderType); }
            );

            // Every generated context type other than IDataContext resolves to the scoped
            // IDataContext instance, so one scope shares a single context. Query middlewares are
            // registered for every type, IDataContext included.
            foreach (var context in assemblyContexts)
            {
                if (context != typeof(IDataContext))
                    services.AddScoped(context, serviceProvider =>
                      serviceProvider.GetRequiredService<IDataContext>());
                services.AddDeloQueryMiddlewares(context.Namespace, context.Name, context.Assembly, configuration);
            }

            // The pool keywords differ by provider: PostgreSQL uses Minimum/Maximum Pool Size, the
            // others Min/Max Pool Size. E.g. MinPoolSize 1 and MaxPoolSize 5 on SQL Server append
            // ";Min Pool Size=1;Max Pool Size=5;".
            string minMaxPoolSize;
            if (ProviderType == HbmProviderType.PostgreSQL)
            {
                minMaxPoolSize = "Minimum Pool Size={0};Maximum Pool Size={1};";
            }
            else
            {
                minMaxPoolSize = "Min Pool Size={0};Max Pool Size={1};";
            }

            foreach (var context in hashContext)
            {
                // Each extra context gets its own pooled connection string. Its entry's Value.Type
                // and Key go in the positions that IDataContext and the generated DataContext take
                // above.
                services.AddDbContext(
                    ProviderType,
                    connectionString + ";" + string.Format(minMaxPoolSize, context.Value.MinPoolSize, context.Value.MaxPoolSize),
                    context.Value.Type,
                    context.Key,
                    DbContextOptionsHelper
                        .DefaultOptionsAction((_, optionsBuilder) =>
                        {
                            if (useLogging)
                            {
                                optionsBuilder.UseLoggerFactory(loggerFactory);
                                optionsBuilder.LogTo(Console.WriteLine, LogLevel.Information);
                            }
                        }),
                    builder => { builder.DefaultModelBuilderAction(ProviderType); }
                );

                // Each dependency type other than the context's own is forwarded to that context's
                // scoped instance.
                foreach (var contextType in context.Value.Dependencies.Where(p => p != context.Value.Type))
                {
                    services.AddScoped(contextType, serviceProvider =>
                        serviceProvider.GetRequiredService(context.Value.Type));
                }
            }

            services.AddDeloMutationMiddlewares(configuration);
            services.AddDataProtection();
            
            // Generates the GraphQL assembly with the same inputs as the storage generation.
            var assemblyOptionsGraphQL =
              Briraria.Delo.GraphQL.Module.Helpers.CodeGenerationHelper.GenerateGraphQL(
                extensionDbContextInfo, rootDirectory,
                dynamicAssemblyPath, dynamicAssembliesPath, true,
                loggerFactory, externalTypeMappings);

            // Single throws unless exactly one loaded assembly has the generated name.
            var assemblyGraphQL = AppDomain.CurrentDomain
              .GetAssemblies()
              .Single(assembly => assembly.GetName().Name ==
                                        assemblyOptionsGraphQL.AssemblyName);

            // Only non-.map.csv source paths are handed to the GraphQL registration.
            services.AddGraphQLServices(
              assemblyOptionsGraphQL.Sources
                .Where(p => !p.Path.EndsWith(".map.csv"))
                .Select(f => f.Path).ToArray(), assemblyGraphQL);

            if (isCustomQueries)
            {
                services.AddGraphQLCustomFieldsAndArguments();
            }

            services.AddLazyCache();
            services.AddSingleton<IAppSettings, AppSettingsServiceMock>();
            services.AddHttpContextAccessor();
            services.AddMemoryCacheServices();
            services.AddCommonServices();
            services.AddAppSettingsServices();
            services.AddDeloAppSettingsServices();
            services.AddScoped<IEdsHelperService, EdsHelperServiceMock>();
            // TryAdd keeps an IFdulzClient already registered, for example by the sample module
            // loaded earlier.
            services.TryAddSingleton<IFdulzClient, FdulzClientMock>();
            services.Configure<Briraria.Delo.Platform.Storage.Services.ApplicationInfo>(
              configuration.GetSection("ApplicationInfo"));
            services.AddProtServices();
            services.AddCachingServicesBase();
            services.AddPreviewServices();
            // The default blob API type comes from the generated GraphQL assembly, not from the
            // storage assembly.
            var businessBlobApiType = Type.GetType("Briraria.Delo.Platform.Storage.Model.DefaultBusinessBlobApi, " + assemblyOptionsGraphQL.AssemblyName);
            services.AddScoped(typeof(Briraria.Platform.Storage.Blob.IBusinessBlobApi), businessBlobApiType);
            services.AddSingleton<IMutationInputToHandleSourceDeserializer, Briraria.Delo.GraphQL.Module.Services.MutationInputToHandleSourceDeserializerDelo>();
            services.AddDefaultDeloBlobServices();
            // Runs after the defaults above, so registrations added here take precedence when a
            // single service is resolved. Unlike the TryAdd licensing services, the plain
            // registrations that follow still replace them.
            addServices?.Invoke(services);

            services.AddLogging(builder => { builder.AddDebug(); });
            services.AddLocalization(o => { o.ResourcesPath = "Localization"; });

            // Queries for entities that are not found do not raise an error in these tests.
            services.Configure<GraphQLOptions>(options =>
            {
                options.IsThrowNotFoundEntityError = false;
            });

            services.AddSingleton<IAppLicenseInfo, AppLicenseInfo>();
            services.AddScoped<LicenseQueryChecker>();
            services.TryAddSingleton<ILicenseComplianceChecker, TestLicenseComplianceChecker>();
            services.TryAddSingleton<ILicenseStatistics, LicenseStatisticsDelo>();
            services.AddSingleton<IFileStoreCloner>(new Mock<IFileStoreCloner>().Object);
            services.AddScoped<LicenseService>();

            // ValidateOnBuild checks every registration's dependencies now, and ValidateScopes
            // forbids resolving scoped services from the root provider.
            ServiceProvider = services.BuildServiceProvider(
              new ServiceProviderOptions
              {
                  ValidateScopes = true,
                  ValidateOnBuild = true
              });

            // Seeding uses its own scope and context, disposed when setup finishes.
            using var scope = ServiceProvider.CreateScope();
            var scopedServiceProvider = scope.ServiceProvider;
            var dataContext = scopedServiceProvider.GetRequiredService<IDataContext>();

            // Drops the database and recreates the schema from the current model.
            if (ensureCreated)
            {
                dataContext.Database.EnsureDeleted();
                dataContext.Database.EnsureCreated();
            }

            if (isMainData)
            {
                // For Oracle, each non-blank line of the script runs as a separate command, so
                // each statement must fit on one line. Other providers send the whole file as one
                // batch.
                if (ProviderType == HbmProviderType.Oracle)
                {
                    var connection = dataContext.Database.GetDbConnection();
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    var sqlCommands = File.ReadAllLines($"Data/{Path}/adddata.sql");
                    foreach (var cmdText in sqlCommands)
                    {
                        if (!string.IsNullOrWhiteSpace(cmdText))
                        {
                            using var cmd = connection.CreateCommand();
                            // Each seed command gets 240 seconds before timing out.
                            cmd.CommandTimeout = 240;
                            cmd.CommandText = cmdText;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                else
                {
                    var connection = dataContext.Database.GetDbConnection();
                    using var cmd = connection.CreateCommand();
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    cmd.CommandTimeout = 240;
                    cmd.CommandText = File.ReadAllText($"Data/{Path}/adddata.sql");
                    cmd.ExecuteNonQuery();
                }
            }

            // When no extra scripts were given, setup ends after the main data.
            if (!dataSql.NullableAny())
                return;

            if (ProviderType == HbmProviderType.Oracle)
            {
                var connection = dataContext.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                foreach (var sql in dataSql)
                {
                    // Each name maps to Data/{Path}/{name}.sql, e.g. "users" on PostgreSQL reads
                    // Data/PostgreSQL/users.sql. Its lines run one by one like adddata.sql.
                    var sqlCommands = File.ReadAllLines($"Data/{Path}/{sql}.sql");
                    foreach (var cmdText in sqlCommands)
                    {
                        if (!string.IsNullOrWhiteSpace(cmdText))
                        {
                            using var cmd = connection.CreateCommand();
                            cmd.CommandTimeout = 240;
                            cmd.CommandText = cmdText;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            else
            {
                var connection = dataContext.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                foreach (var sql in dataSql)
                {
                    // Outside Oracle, each named script runs as one command with the same timeout.
                    using var cmd = connection.CreateCommand();
                    cmd.CommandTimeout = 240;
                    cmd.CommandText = File.ReadAllText($"Data/{Path}/{sql}.sql");
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
