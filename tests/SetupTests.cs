/*
 * Checks the database fixture itself. Setup must load both the main data and a named extra script.
 * TestQuery must roll back writes by default, even when its callback throws, and keep them only
 * when rollback is switched off. A fixture with no connection string must turn into skipped tests,
 * and a metadata folder without the required mapping file must fail setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briraria.Delo.Platform.Storage.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NUnit.Framework;

namespace Briraria.Delo.Platform.Storage.Tests.Base.Tests;

public class SetupTests : PostgresSetup
{
    [OneTimeSetUp]
    public void SetUp() => OneTimeSetUp(Services, null, false, "addusers");

    [Test]
    public async Task SetupRunsMainDataAndExtraScripts()
    {
        await TestQuery(async (_, db) =>
        {
            var names = await db.Users.Where(u => u.Id == 3611 || u.Id == 3700).OrderBy(u => u.Id)
                .Select(u => u.Name).ToListAsync();
            Assert.That(names, Is.EqualTo(new[] { "Administrator", "Petrov" }));
        });
    }

    [Test]
    public async Task WriteIsRolledBackUnlessKept()
    {
        Func<IServiceProvider, IDataContext, Task> write = async (_, db) =>
        {
            db.Users.Add(new User { Id = 9001, Name = "Temporary" });
            await db.SaveChangesAsync();
        };
        Func<Task<User?>> read = async () =>
        {
            User? found = null;
            // Each read runs in its own TestQuery, and AsNoTracking keeps it from reusing tracked
            // entities, so it only sees what was actually kept.
            await TestQuery(async (_, db) => found = await db.Users.AsNoTracking().SingleOrDefaultAsync(u => u.Id == 9001));
            return found;
        };

        await TestQuery(write);
        Assert.That(await read(), Is.Null);

        // The callback's exception comes back out of TestQuery unchanged, and the write made
        // before it is still discarded.
        await Assert.ThrowsAsync<InvalidOperationException>(() => TestQuery(async (services, db) =>
        {
            await write(services, db);
            throw new InvalidOperationException("checker failed");
        }));
        Assert.That(await read(), Is.Null);

        // With rollback off, the insert is kept; the cleanup below also passes false, so the
        // delete sticks and id 9001 is free for later runs.
        await TestQuery(write, useTransactionWithRollback: false);
        Assert.That(await read(), Is.Not.Null);
        await TestQuery(async (_, db) =>
        {
            db.Users.Remove(await db.Users.SingleAsync(u => u.Id == 9001));
            await db.SaveChangesAsync();
        }, false);
    }

    [Test]
    public async Task MissingConnectionStringIgnoresTheFixture()
    {
        // The parameterless fixture has no connection string, so it flags itself as not configured
        // and later queries throw an NUnit skip that mentions SQLServer.
        var setup = new TestsSetupGql();
        setup.OneTimeSetUp(new ServiceCollection(), null, false);

        Assert.That(setup.ProviderNotConfigured, Is.True);
        var ignored = await Assert.ThrowsAsync<IgnoreException>(() => setup.TestQuery((_, _) => Task.CompletedTask));
        Assert.That(ignored.Message, Does.Contain("SQLServer"));
    }

    [Test]
    public void SetupWithoutArMetadataFileThrows()
    {
        // The metadata path points at a folder without the mapping file, and the error names the
        // missing ArValuesAdd.hbm.xml.
        var error = Assert.Throws<InvalidOperationException>(() => new PostgresSetup().OneTimeSetUp(
            new ServiceCollection(), null,
            builder => builder.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Briraria:DynamicMetadataPath"] = "NoMetadata"
            }), false));
        Assert.That(error.Message, Does.Contain("ArValuesAdd.hbm.xml"));
    }
}
