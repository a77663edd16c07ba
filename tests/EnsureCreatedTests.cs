/*
 * Checks that setup recreates this fixture's PostgreSQL database. The test first puts a marker
 * table into that database over a plain Npgsql connection, then runs the full setup. Inside a test
 * query it then checks that the marker is gone and that the users table holds two rows. The
 * connection string is the appsettings.json entry named after this namespace plus ":PostgreSQL".
 */
using System.Threading.Tasks;
using Briraria.Platform.Metadata;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using NUnit.Framework;

// Its own namespace, so that this fixture gets its own database to drop.
namespace Briraria.Delo.Platform.Storage.Tests.Base.Tests.Created;

public class EnsureCreatedTests : TestsSetupGql
{
    public EnsureCreatedTests() : base(HbmProviderType.PostgreSQL)
    {
    }

    [Test]
    public async Task EnsureCreatedRecreatesTheDatabase()
    {
        // The key is "<namespace>:PostgreSQL" under ConnectionStrings. Pooling=false means
        // disposing the connection really closes it, so no idle pooled session stays open on the
        // database that setup then recreates.
        var connectionString = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build()
            .GetConnectionString($"{GetType().Namespace}:PostgreSQL") + ";Pooling=false";
        await using (var connection = new NpgsqlConnection(connectionString))
        {
            await connection.OpenAsync();
            // IF NOT EXISTS lets the test run again on a database that still has the marker.
            await new NpgsqlCommand("CREATE TABLE IF NOT EXISTS marker (id int)", connection).ExecuteNonQueryAsync();
        }

        OneTimeSetUpBase(new ServiceCollection(), null, _ => { }, false, true, "", true, false, false, true);

        await TestQuery(async (_, db) =>
        {
            // to_regclass gives NULL when no relation has that name, so the single row is null
            // once the table is gone. EF Core maps a scalar SqlQueryRaw result from a column named
            // "Value", hence the alias.
            var marker = await db.Database.SqlQueryRaw<string>("SELECT to_regclass('marker')::text AS \"Value\"")
                .SingleAsync();
            Assert.That(marker, Is.Null);
            // An empty database would also pass the marker check; this count also requires the two
            // users to be there.
            Assert.That(await db.Users.CountAsync(), Is.EqualTo(2));
        });
    }
}
