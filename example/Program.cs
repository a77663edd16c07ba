// Does a test runner's part: sets the platform up over PostgreSQL, runs the GraphQL text given on
// the command line as the given user (3611 by default) inside a rolled-back transaction, and prints
// the result JSON.
using System;
using System.IO;
using Briraria.Delo.Platform.Storage.Tests.Base;
using Briraria.Platform.Metadata;
using Microsoft.Extensions.DependencyInjection;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Example <graphql> [userId]");
    return 1;
}

// Setup reads its data scripts relative to the working directory, as a test runner sets it.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
var setup = new TestsSetupGql(HbmProviderType.PostgreSQL);
setup.OneTimeSetUp(new ServiceCollection(), null, null, false);
await setup.TestQuery(async executor =>
{
    var (result, _) = await setup.BaseTestQuery(executor, args[0], args.Length > 1 ? long.Parse(args[1]) : 3611);
    Console.WriteLine(setup.GetResultStringFromResult(result));
});
return 0;
