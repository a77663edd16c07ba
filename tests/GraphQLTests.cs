/*
 * NUnit fixtures run GraphQL text against the platform schema as given user ids and read the
 * results through the base class helpers. GraphQLTests sets up without the custom schema part and
 * CustomQueriesTests with it; only the second can query customData. The mutation tests check the
 * change inside the checker callback and then check, in a separate query, that it is gone.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NUnit.Framework;

namespace Briraria.Delo.Platform.Storage.Tests.Base.Tests;

public class GraphQLTests : PostgresSetup
{
    /// <summary>
    /// Renames user 3612, who starts as "Ivanova" according to the cases below. The tests read
    /// data.name as the new name.
    /// </summary>
    private const string Rename = "mutation { renameUser(id: 3612, name: \"Petrova\") { success message messageCode data { name } } }";
    /// <summary>
    /// This is internal so that CustomQueriesTests can reuse it. The same text must fail here and
    /// succeed there.
    /// </summary>
    internal const string RenameCustom = "mutation { renameUser(id: 3612, name: \"Petrova\") { success message messageCode customData { previousName } } }";

    [OneTimeSetUp]
    public void SetUp() => OneTimeSetUp(Services, null, false);

    /// <summary>
    /// Two ids with different names prove that currentUser follows the given id rather than a fixed
    /// user.
    /// </summary>
    [TestCase(3611, "Administrator")]
    [TestCase(3612, "Ivanova")]
    public async Task QueryRunsAsTheGivenUser(long userId, string name)
    {
        await BaseTestQuery("{ currentUser { name } }", userId,
            result => Assert.That(GetMessage<string>(result, "name"), Is.EqualTo(name)));
    }

    [Test]
    public async Task MutationIsSeenByTheCheckerAndRolledBack()
    {
        // The checker sees the rename in the same database context, before it is undone.
        await BaseMutationQuery(Rename, 3611, (success, message, _, db) =>
        {
            Assert.That(success, Is.True, message);
            Assert.That(db.Users.Single(u => u.Id == 3612).Name, Is.EqualTo("Petrova"));
        });
        // A separate query must find the old name again, so the rename must not outlive
        // BaseMutationQuery.
        await TestQuery(async (_, db) =>
            Assert.That((await db.Users.SingleAsync(u => u.Id == 3612)).Name, Is.EqualTo("Ivanova")));

        // Id 9999 has no user. The mutation reports this through success and message, not as a
        // GraphQL error.
        await BaseMutationQuery("mutation { renameUser(id: 9999, name: \"Nobody\") { success message messageCode } }", 3611,
            (success, message, _, _) =>
            {
                Assert.That(success, Is.False);
                Assert.That(message, Is.EqualTo("User 9999 not found"));
            });
    }

    [Test]
    public async Task ResultReaders()
    {
        await BaseTestQuery("{ users { id name } }", 3611, result =>
        {
            Assert.That(GetJObject(result)!.Select(u => (string)u["name"]!), Does.Contain("Administrator"));
            Assert.That(GetResultString(result), Does.Contain("\"Ivanova\""));
        });
        await BaseTestQuery(Rename, 3611, result =>
        {
            Assert.That(GetMessage<bool>(result, "success"), Is.True);
            Assert.That(GetInnerMessage<string>(result, "data", "name"), Is.EqualTo("Petrova"));
        });
        // A missing user is expected to come back as null data with no errors.
        await BaseTestQuery("{ user(id: 9999) { name } }", 3611, result =>
        {
            Assert.That(result.Errors, Is.Null);
            Assert.That(GetResult<object>(result), Is.Null);
        });

        // Without the custom part customData is not in the schema, so validation fails.
        await Assert.ThrowsAsync<ArgumentNullException>(() => BaseMutationQueryCustom(RenameCustom, 3611, (_, _, _, _, _) => { }));
    }
}

public class CustomQueriesTests : PostgresSetup
{
    [OneTimeSetUp]
    public void SetUp() => OneTimeSetUp(Services, null, true);

    [Test]
    public async Task CustomMutationReadsCustomData()
    {
        // previousName must be the name from before the rename, "Ivanova", read from customData.
        await BaseMutationQueryCustom(
            GraphQLTests.RenameCustom, 3611, (success, _, _, customData, _) =>
            {
                Assert.That(success, Is.True);
                Assert.That((string)customData!["previousName"]!, Is.EqualTo("Ivanova"));
            });
    }
}
