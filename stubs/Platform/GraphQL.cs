// Stand-in for the Briraria GraphQL module: the schema is the SDL shipped in GraphQL/ beside
// this assembly, run by GraphQL.NET with the resolvers below.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using Briraria.Delo.GraphQL.Module.Helpers;
using Briraria.Delo.Platform.Storage.Middlewares;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.GraphQL.Services.Configuration;
using GraphQL;
using GraphQL.NewtonsoftJson;
using GraphQL.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Briraria.Delo.GraphQL.Module.Helpers
{
    public class GraphQLSchemaSource
    {
        public string Path { get; set; }

        internal static GraphQLSchemaSource Shipped(string fileName) => new()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(GraphQLSchemaSource).Assembly.Location)!,
                "GraphQL", fileName)
        };
    }

    public class GraphQLAssemblyOptions
    {
        public string AssemblyName { get; set; }
        public List<GraphQLSchemaSource> Sources { get; set; }
    }

    public static class CodeGenerationHelper
    {
        /// <summary>
        /// The GraphQL part of this stand-in is already compiled: its assembly and shipped schema are
        /// returned.
        /// </summary>
        public static GraphQLAssemblyOptions GenerateGraphQL(
            Dictionary<string, Briraria.Platform.Storage.ExtensionDbContextInfo> extensionDbContextInfo,
            string rootDirectory, string dynamicAssemblyPath, string dynamicAssembliesPath, bool isTest,
            Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, List<string> externalTypeMappings)
        {
            return new GraphQLAssemblyOptions
            {
                AssemblyName = typeof(GraphQLSchemaSource).Assembly.GetName().Name,
                Sources = new List<GraphQLSchemaSource> { GraphQLSchemaSource.Shipped("schema.graphql") }
            };
        }
    }
}

namespace Briraria.Delo.GraphQL.Module.Custom
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Adds the custom part of the schema, read when the schema is first built.
        /// </summary>
        public static IServiceCollection AddGraphQLCustomFieldsAndArguments(this IServiceCollection services) =>
            services.AddSingleton(GraphQLSchemaSource.Shipped("custom.graphql"));
    }
}

namespace Briraria.Delo.GraphQL.Module.Services
{
    public class MutationInputToHandleSourceDeserializerDelo
        : Briraria.Platform.GraphQL.Services.Mutations.IMutationInputToHandleSourceDeserializer
    {
    }
}

namespace Briraria.Platform.GraphQL.Services.Mutations
{
    public interface IMutationInputToHandleSourceDeserializer
    {
    }
}

namespace Briraria.Platform.GraphQL.Services.Configuration
{
    public class GraphQLOptions
    {
        public bool IsThrowNotFoundEntityError { get; set; }
    }
}

namespace Briraria.Platform.GraphQL.Services.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// The schema is built from the given SDL files and any registered custom sources, with
        /// the resolver classes of the given assembly.
        /// </summary>
        public static IServiceCollection AddGraphQLServices(this IServiceCollection services, string[] sources,
            Assembly assembly)
        {
            var resolvers = assembly.GetTypes()
                .Where(type => type.GetCustomAttribute<GraphQLMetadataAttribute>() != null).ToList();
            foreach (var resolver in resolvers)
                services.AddTransient(resolver);
            services.AddSingleton<IDocumentExecuter>(new DocumentExecuter());
            services.AddSingleton<IGraphQLTextSerializer>(new GraphQLSerializer());
            return services.AddSingleton<ISchema>(provider => Schema.For(
                string.Join(Environment.NewLine, sources
                    .Concat(provider.GetServices<GraphQLSchemaSource>().Select(source => source.Path))
                    .Select(File.ReadAllText)),
                builder => resolvers.ForEach(resolver => builder.Types.Include(resolver))));
        }
    }
}

namespace Briraria.Platform.GraphQL.Services.TestsSupport
{
    /// <summary>
    /// Runs the registered schema as User, with UserData as the user context and the given
    /// services as the request services.
    /// </summary>
    public class TestExecutor
    {
        public TestExecutor(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        public IServiceProvider ServiceProvider { get; }
        public ClaimsPrincipal User { get; set; }
        public Dictionary<string, object?> UserData { get; } = new();

        public Task<ExecutionResult> ExecuteAsync(string query, Inputs? variables, bool enableMetrics,
            bool throwOnUnhandledException)
        {
            return ServiceProvider.GetRequiredService<IDocumentExecuter>().ExecuteAsync(options =>
            {
                options.Schema = ServiceProvider.GetRequiredService<ISchema>();
                options.Query = query;
                options.Variables = variables;
                options.User = User;
                options.UserContext = UserData;
                options.RequestServices = ServiceProvider;
                options.EnableMetrics = enableMetrics;
                options.ThrowOnUnhandledException = throwOnUnhandledException;
            });
        }
    }
}

namespace Briraria.Delo.GraphQL.Module.Resolvers
{
    public class UserMutationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string MessageCode { get; set; }
        public User Data { get; set; }
        public string PreviousName { get; set; }
        public object CustomData => new { UserId = Data?.Id, PreviousName };
    }

    [GraphQLMetadata("Query")]
    public class UserQueries
    {
        public User CurrentUser(IResolveFieldContext context) =>
            ((DeloContext)context.UserContext["DELO_CONTEXT"]).User;

        [GraphQLMetadata("user")]
        public async Task<User> GetUser(IResolveFieldContext context, long id)
        {
            var user = await context.RequestServices!.GetRequiredService<IDataContext>().Users
                .FirstOrDefaultAsync(u => u.Id == id);
            if (user == null && context.RequestServices!.GetRequiredService<IOptions<GraphQLOptions>>().Value
                    .IsThrowNotFoundEntityError)
                throw new ExecutionError($"User {id} not found");
            return user;
        }

        public Task<List<User>> Users(IResolveFieldContext context) =>
            context.RequestServices!.GetRequiredService<IDataContext>().Users.OrderBy(u => u.Id).ToListAsync();
    }

    [GraphQLMetadata("Mutation")]
    public class UserMutations
    {
        public async Task<UserMutationResult> RenameUser(IResolveFieldContext context, long id, string name)
        {
            var db = context.RequestServices!.GetRequiredService<IDataContext>();
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id);
            if (user == null)
                return new UserMutationResult { Message = $"User {id} not found", MessageCode = "USER_NOT_FOUND" };
            var previousName = user.Name;
            user.Name = name;
            await db.SaveChangesAsync();
            return new UserMutationResult { Success = true, Data = user, PreviousName = previousName };
        }
    }
}
