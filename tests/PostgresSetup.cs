using Briraria.Platform.Metadata;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Platform.Storage.Tests.Base.Tests;

/// <summary>
/// A fixture over the storage_tests database, whose connection string is keyed by this namespace.
/// </summary>
public class PostgresSetup : TestsSetupGql
{
    public PostgresSetup() : base(HbmProviderType.PostgreSQL)
    {
    }

    public IServiceCollection Services { get; } = new ServiceCollection();
}
