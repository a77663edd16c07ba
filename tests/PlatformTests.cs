/*
 * Exercises the shared test base: running a GraphQL query through an in-process app as a chosen
 * user, reading settings through IAppSettings and a mocked settings service, loading an optional
 * module from a configured path, building an HTTP context accessor that carries user claims, and a
 * flag-string helper. The fixture's Services collection is handed to OneTimeSetUp once, before any
 * test runs, and the controller test copies those same descriptors into its app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Briraria.Delo.Abstractions.Cfg;
using Briraria.Platform.AppSettings;
using Briraria.Delo.Platform.Storage.Tests.Base.Extensions;
using Briraria.Delo.Platform.Storage.Tests.Base.TestApp;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Moq;
using NUnit.Framework;

namespace Briraria.Delo.Platform.Storage.Tests.Base.Tests;

public class SampleSettings
{
    public string Title { get; set; }
}

public class PlatformTests : PostgresSetup
{
    [OneTimeSetUp]
    public void SetUp() => OneTimeSetUp(Services, null, false);

    /// <summary>
    /// The null case registers no TestUserOptions, so the app answers with its default user; the
    /// other case turns the test user on with an explicit id.
    /// </summary>
    [TestCase(null, "Administrator")]
    [TestCase(3612L, "Ivanova")]
    public async Task ControllerRunsAsTheSignedInUser(long? userId, string name)
    {
        using var factory = new TestAppFactory<TestStartup>(services =>
        {
            if (userId != null)
                services.AddSingleton(new TestUserOptions { UserId = userId.Value, UseTestUser = true });
            // The fixture's registrations are added after the optional options, so the app sees
            // both.
            foreach (var descriptor in Services)
                services.Add(descriptor);
        });
        var response = await factory.CreateClient()
            .PostAsync("/api/gql", new StringContent("{\"query\":\"{ currentUser { name } }\"}"));
        // The raw response body is handed to GetMessageFromController, which pulls out the "name"
        // field.
        Assert.That(GetMessageFromController<string>(await response.Content.ReadAsStringAsync(), "name"),
            Is.EqualTo(name));
    }

    [Test]
    public void AppSettingsComeFromConfiguration()
    {
        var settings = ServiceProvider.GetRequiredService<IAppSettings>();
        Assert.That(settings.Get<SampleSettings>("Main").Title, Is.EqualTo("Main office"));
        Assert.That(settings.Get<SampleSettings>("Branch").Title, Is.EqualTo("Branch office"));
        Assert.That(settings.List<SampleSettings>().ToDictionary(p => p.Key, p => p.Value.Title),
            Is.EquivalentTo(new Dictionary<string, string> { ["Main"] = "Main office", ["Branch"] = "Branch office" }));

        // The sequence makes the first call throw and the second return a value, so two calls to
        // Get see different results.
        var failingOnce = new Mock<IAppSettingsService>();
        failingOnce.SetupSequence(s => s.GetAsync<RetriedSettings>("Main"))
            .Throws<TimeoutException>()
            .ReturnsAsync(new RetriedSettings { Title = "Loaded" });
        var retried = new AppSettingsServiceMock(new ServiceCollection().AddSingleton(failingOnce.Object).BuildServiceProvider());
        Assert.Throws<TimeoutException>(() => retried.Get<RetriedSettings>("Main"));
        // The second Get reaching the mock again shows that the wrapper does not remember the
        // first failure.
        Assert.That(retried.Get<RetriedSettings>("Main")?.Title, Is.EqualTo("Loaded"));
    }

    public class RetriedSettings : SampleSettings { }

    [Test]
    public void CustomModuleIsLoadedFromModulePath()
    {
        // Builds a configuration hook that sets IgnoreModule and ModulePath, the two keys the
        // setup reads when it looks for a module.
        Action<IConfigurationBuilder> module(string ignore, string? path) => builder =>
            builder.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["StorageTest:IgnoreModule"] = ignore,
                ["StorageTest:ModulePath"] = path
            });

        var loaded = new PostgresSetup();
        // With the test binary's own folder as the path, the sample module's service lands in the
        // fixture's collection.
        loaded.OneTimeSetUp(loaded.Services, null, module("false", AppContext.BaseDirectory), false);
        Assert.That(loaded.Services.Select(d => d.ServiceType.FullName),
            Does.Contain("Briraria.Delo.Samples.Module.Services.SampleLogicService"));

        // No path and no ignore flag is an error, while the ignore flag turns the same case into
        // an NUnit skip.
        Assert.Throws<InvalidOperationException>(() =>
            new PostgresSetup().OneTimeSetUp(new ServiceCollection(), null, module("false", null), false));
        Assert.Throws<IgnoreException>(() =>
            new PostgresSetup().OneTimeSetUp(new ServiceCollection(), null, module("true", null), false));
    }

    [Test]
    public void TestHttpContextAccessorCarriesTheUser()
    {
        // The arguments map to the name-identifier claim, the session-id claim and the identity
        // name, as the three assertions below check.
        using var provider = new ServiceCollection().AddTestHttpContextAccessor(3612, 77, "Ivanova").BuildServiceProvider();
        using var scope = provider.CreateScope();
        var user = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!.User;
        Assert.That(user.FindFirstValue(ClaimTypes.NameIdentifier), Is.EqualTo("3612"));
        Assert.That(user.FindFirstValue("http://schemas.briraria.ru/platform/identity/claims/eossessionid"), Is.EqualTo("77"));
        Assert.That(user.Identity!.Name, Is.EqualTo("Ivanova"));
    }

    /// <summary>
    /// Positions count from 1 at the left, so "000" with 2 gives "010", and "1" with 3 is first
    /// padded with zeros to "100" and then set to "101".
    /// </summary>
    [TestCase("000", 2, "010")]
    [TestCase("1", 3, "101")]
    public void SetFlagSetsThePositionAndPads(string flags, long position, string expected)
    {
        Assert.That(flags.SetFlag(position), Is.EqualTo(expected));
    }
}
