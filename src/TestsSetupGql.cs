/*
 * Test base for GraphQL calls against the storage layer. Each test gets its own database scope
 * from the base class, optionally inside a transaction that is rolled back. A TestExecutor is
 * built on that scope and given a principal from CreatePrincipal, the user from UserCachingService
 * and a DeloContext under the DELO_CONTEXT key; then one or more queries run on that same
 * executor. Results are turned into JSON by the registered IGraphQLTextSerializer and parsed again
 * with Newtonsoft. The helpers then take the first field under "data" and read its members;
 * mutation helpers unpack success, message and messageCode for test callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briraria.Delo.Platform.Storage.Constants;
using Briraria.Delo.Platform.Storage.Middlewares;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services.Caching;
using Briraria.Platform.GraphQL.Services.TestsSupport;
using Briraria.Platform.Metadata;
using GraphQL;
using GraphQLParser.AST;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Briraria.Delo.Platform.Storage.Tests.Base;

/// <summary>
/// Query helpers serialize first and then parse into nested dictionaries. Every level they
/// deserialize as a Dictionary must be a JSON object, or Newtonsoft throws. Nested objects and
/// arrays come back as JObject and JArray. Numbers come back boxed as long or double, so a (T) cast
/// needs that exact boxed type.
/// </summary>
public class TestsSetupGql : TestsSetupBase
{
    /// <summary>
    /// Member names read from a mutation's payload object, as in
    /// {"data":{"createItem":{"success":true,"message":null,"messageCode":null,"data":{...}}}}; a
    /// selection set that omits one makes the dictionary indexer throw KeyNotFoundException.
    /// </summary>
    private const string success = "success";
    private const string message = "message";
    private const string messageCode = "messageCode";
    private const string data = "data";
    private const string customData = "customData";
    
    /// <summary>
    /// The provider type goes to the base class; tests that omit it get SQLServer.
    /// </summary>
    public TestsSetupGql(HbmProviderType providerType = HbmProviderType.SQLServer)
        : base(providerType)
    {
    }

    /// <summary>
    /// Returns the first field under "data" as text: a JObject value gives its JSON text. Expects
    /// data to hold at least one field; an empty data object leaves Value null.
    /// </summary>
    public string? GetResultString(ExecutionResult result)
    {
        var serializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
        var stream = serializer.Serialize(result);
        var dictionary = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, object?>>>(stream);
        // FirstOrDefault picks the first field under data, so a query with several root fields
        // returns only the first one.
        return dictionary[data].FirstOrDefault().Value.ToString();
    }

    /// <summary>
    /// Returns the whole serialized response, errors included, for tests that inspect raw JSON.
    /// </summary>
    public string? GetResultStringFromResult(ExecutionResult result)
    {
        var serializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
        return serializer.Serialize(result);
    }

    /// <summary>
    /// Reads data → first field → member upper (an object) → member message. Inside this method
    /// message is the parameter, not the constant of the same name. A null Data returns default
    /// before any parsing.
    /// </summary>
    public T? GetInnerMessage<T>(ExecutionResult result, string upper, string message)
    {
        var serializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
        if(result.Data == null) return default;
        var stream = serializer.Serialize(result);
        var dictionary =
            JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, object?>>>>(stream);
        // The upper value is a JObject, so it is indexed through dynamic and the resulting token
        // is converted to T at run time.
        return (T)((dynamic)dictionary[data].FirstOrDefault().Value[upper])[message];
    }
    
    /// <summary>
    /// Same path as GetInnerMessage, but Convert.ToString turns the token into text. A null Data
    /// gives null.
    /// </summary>
    public string? GetInnerMessageStr(ExecutionResult result, string upper, string message)
    {
        var serializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
        if(result.Data == null) return null;
        var stream = serializer.Serialize(result);
        var dictionary =
            JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, object?>>>>(stream);
        return Convert.ToString(((dynamic)dictionary[data].FirstOrDefault().Value[upper])[message]);
    }
    
    /// <summary>
    /// Used when upper is an array of objects: picks the element at index and returns its member
    /// message. An index past the end throws ArgumentOutOfRangeException.
    /// </summary>
    public T? GetInnerMessage<T>(ExecutionResult result, int index, string upper, string message)
    {
        var serializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
        if(result.Data == null) return default;
        var stream = serializer.Serialize(result);
        var dictionary =
            JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, object?>>>>(stream);

        // The JArray is turned back into JSON text with ToString and parsed as a list of plain
        // dictionaries, so element values are Newtonsoft's default CLR types.
        var elements = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dictionary[data].FirstOrDefault().Value[upper].ToString());
        return (T)elements[index][message];
    }

    /// <summary>
    /// endIndex is inclusive: startIndex 1 and endIndex 3 give GetRange(1, 3), which is elements 1,
    /// 2 and 3. A null Data returns null rather than an empty list.
    /// </summary>
    public List<T?> GetInnerMessageList<T>(ExecutionResult result, int startIndex, int endIndex, string upper, string message)
    {
        var serializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
        if(result.Data == null) return null;
        var stream = serializer.Serialize(result);
        var dictionary =
            JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, object?>>>>(stream);

        return JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(dictionary[data].FirstOrDefault().Value[upper].ToString()).GetRange(startIndex, endIndex - startIndex + 1).Select(l=>(T)l[message]).ToList();
    }

    /// <summary>
    /// Parses the member upper of the first data field as an array of objects; the member must hold
    /// a JSON array.
    /// </summary>
    public JObject[]? GetJObject(ExecutionResult result, string upper)
    {
        var messageText = GetMessageString(result, upper);
        return JsonConvert.DeserializeObject<JObject[]>(messageText);
    }

    /// <summary>
    /// Parses the first data field itself as an array of objects, via GetResultString.
    /// </summary>
    public JObject[] GetJObject(ExecutionResult result)
    {
        var resultText = GetResultString(result);
        return JsonConvert.DeserializeObject<JObject[]>(resultText);
    }

    /// <summary>
    /// Reads a member of the first data field. Unlike the inner helpers, it does not check Data
    /// first. Value?[message] gives null when the first field is null, which only casts to a
    /// reference or nullable T. A JSON integer must be read with T = long.
    /// </summary>
    public T? GetMessage<T>(ExecutionResult result, string message)
    {
        var serializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
        var stream = serializer.Serialize(result);
        var dictionary = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, object?>>>>(stream);
        return (T)dictionary[data].FirstOrDefault().Value?[message];
    }
    
    /// <summary>
    /// Returns the first data field unchanged, typically a JObject or JArray, cast to T.
    /// </summary>
    public T? GetResult<T>(ExecutionResult result)
    {
        var serializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
        var stream = serializer.Serialize(result);
        var dictionary = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, object?>>>(stream);
        return (T)dictionary[data].FirstOrDefault().Value;
    }

    /// <summary>
    /// The member's object is turned into text: tokens give JSON text, while a boxed bool gives
    /// "True" or "False".
    /// </summary>
    public string? GetMessageString(ExecutionResult result, string message)
    {
        return GetMessage<Object>(result, message)?.ToString();
    }

    /// <summary>
    /// Parses the member as a list of string maps. If the member is null, an empty list is
    /// returned.
    /// </summary>
    public List<Dictionary<string, string>> GetMessageList(ExecutionResult result, string message)
    {
        var resultList = new List<Dictionary<string, string>>();
        var m = GetMessageString(result, message);
        if (m != null)
        {
            resultList = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(m).ToList();
        }

        return resultList;
    }
    
    /// <summary>
    /// Same as GetMessageList, but the values keep Newtonsoft's default types instead of being read
    /// as strings.
    /// </summary>
    public List<Dictionary<string, object>> GetObjectList(ExecutionResult result, string obj)
    {
        var resultList = new List<Dictionary<string, object>>();
        var m = GetMessageString(result, obj);
        if (m != null)
        {
            resultList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(m).ToList();
        }

        return resultList;
    }
    
    /// <summary>
    /// For each element of the upper list, parses its obj member as a list of string maps. Each
    /// pass replaces resultList, so the return holds the last element's list only. If upper is
    /// missing or empty, the result is an empty list.
    /// </summary>
    public List<Dictionary<string, string>> GetInnerObjectList(ExecutionResult result, string upper, string obj)
    {
        var objList = GetObjectList(result, upper);
        List<Dictionary<string, string>> resultList = new List<Dictionary<string, string>>();
        foreach (var li in objList)
        {
            resultList = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(li[obj].ToString())?.ToList();
        }

        return resultList;
    }
    
    
    /// <summary>
    /// Works on raw response text, not an ExecutionResult. It parses the text, takes its first
    /// member's value, parses that value and takes its first member, then parses that and reads
    /// code. For {"data":{"op":{"ok":true}}} and code "ok" this gives true. The data parameter
    /// shadows the constant of the same name.
    /// </summary>
    public static T? GetMessageFromController<T>(string data, string code)
    {
        var testData = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
        var result = testData.ToList()[0];
        var testMessage = JsonConvert.DeserializeObject<Dictionary<string, object>>(result.Value.ToString());
        var testMessageDict = testMessage.ToList()[0];
        return (T)JsonConvert.DeserializeObject<Dictionary<string, Object>>(testMessageDict.Value.ToString())?[code];
    }

    /// <summary>
    /// Value&lt;T&gt; converts the token, so unlike the cast-based helpers an integer can be read
    /// as int.
    /// </summary>
    public static T? GetMessage<T>(JObject data, string code)
    {
        return data[code].Value<T>();
    }

    /// <summary>
    /// Runs several GraphQL strings in order on one executor and one database scope, so later steps
    /// see what earlier ones wrote before any rollback. Principal, verify-rights flag and
    /// DeloContext are set once, before the loop, and shared by all steps. Each step's callback
    /// receives the first data field's members and the scoped IDataContext.
    /// </summary>
    private async Task BaseMutationQueryInner(
        IEnumerable<(string, Action<Dictionary<string, object?>, IDataContext>)> parameters,
        long userId, bool useTransactionWithRollback = true, bool verifyRights = true,
        long? islSid = null)
    {
        await TestQuery(async (executor) =>
        {
            var localProvider = executor.ServiceProvider;
            var db = localProvider.GetRequiredService<IDataContext>();
            var cache = localProvider.GetRequiredService<UserCachingService>();
            executor.User = CreatePrincipal(userId, islSid);
            var user = await cache.GetUserAsync(userId);
            // The indexer overwrites any existing value, while the Add below throws
            // ArgumentException if DELO_CONTEXT is already present.
            executor.UserData["Briraria.Platform:VERIFY_RIGHTS"] = verifyRights;
            
            executor.UserData.Add("DELO_CONTEXT", new DeloContext(user, OperationType.Mutation, ExtProtOperationType.Create, true, executor.UserData));
            
            foreach (var param in parameters)
            {
                var graphql = param.Item1;
                var func = param.Item2;
                var result = await executor.ExecuteAsync(graphql, null, true, true);
                // The serializer comes from the fixture-level ServiceProvider, not the scoped
                // localProvider.
                var serializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
                // A response without data stops the whole run here, before parsing, so later steps
                // in the list do not execute.
                if(result.Data == null) throw new ArgumentNullException("Data");
                var stream = serializer.Serialize(result);
                var dictionary =
                    JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, object?>>>>(
                        stream);
                var gotMessage = dictionary[data].FirstOrDefault().Value;
                // Writes each returned member to the console so that failing test output shows the
                // payload.
                foreach (var pair in gotMessage)
                {
                    Console.WriteLine($"{pair.Key}: {pair.Value}");
                }
                
                func(gotMessage, db);
            }
        }, useTransactionWithRollback);
    }
    
    /// <summary>
    /// Same flow as BaseMutationQueryInner, but callbacks get the scoped IServiceProvider instead
    /// of IDataContext. The principal is created without islSid.
    /// </summary>
    private async Task BaseMutationQueryInner2(
        IEnumerable<(string, Action<Dictionary<string, object?>, IServiceProvider>)> parameters,
        long userId, bool useTransactionWithRollback = true, bool verifyRights = true)
    {
        await TestQuery(async (executor) =>
        {
            var localProvider = executor.ServiceProvider;
            var db = localProvider.GetRequiredService<IDataContext>();
            var cache = localProvider.GetRequiredService<UserCachingService>();
            executor.User = CreatePrincipal(userId);
            var user = await cache.GetUserAsync(userId);
            executor.UserData["Briraria.Platform:VERIFY_RIGHTS"] = verifyRights;

            executor.UserData.Add("DELO_CONTEXT", new DeloContext(user, OperationType.Mutation, ExtProtOperationType.Create, true, executor.UserData));

            foreach (var param in parameters)
            {
                var graphql = param.Item1;
                var func = param.Item2;
                var result = await executor.ExecuteAsync(graphql, null, true, true);
                var serializer = ServiceProvider.GetRequiredService<IGraphQLTextSerializer>();
                if (result.Data == null) throw new ArgumentNullException("Data");
                var stream = serializer.Serialize(result);
                var dictionary =
                    JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, object?>>>>(
                        stream);
                var gotMessage = dictionary[data].FirstOrDefault().Value;
                foreach (var pair in gotMessage)
                {
                    Console.WriteLine($"{pair.Key}: {pair.Value}");
                }

                func(gotMessage, localProvider);
            }
        }, useTransactionWithRollback);
    }

    /// <summary>
    /// Hands the checker to RunFunctionInDbContextBaseAsync, which supplies the scoped provider and
    /// data context. useTransactionWithRollback is passed through unchanged.
    /// </summary>
    public async Task TestQuery(Func<IServiceProvider, IDataContext, Task> checker,
        bool useTransactionWithRollback = true)
    {
        await RunFunctionInDbContextBaseAsync(checker, useTransactionWithRollback);
    }

    /// <summary>
    /// Wraps the scoped provider in a new TestExecutor per call. The db argument is not used here,
    /// because callers fetch it from executor.ServiceProvider.
    /// </summary>
    public async Task TestQuery(Func<TestExecutor, Task> checker, bool useTransactionWithRollback = true)
    {
        await TestQuery(async (svc, db) =>
        {
            var executor = new TestExecutor(svc);
            await checker(executor);
        }, useTransactionWithRollback);
    }
    
    /// <summary>
    /// Core of the query overloads. It sets the principal, loads the user through the cache,
    /// registers a DeloContext with the given viewContext and operation type, and runs the query
    /// once. It returns the raw result without checking errors. Calling it twice on one executor
    /// throws, because UserData.Add rejects a second DELO_CONTEXT.
    /// </summary>
    public async Task<(ExecutionResult, IDataContext)> BaseTestQuery(TestExecutor executor, string graphql, long userId, ExtProtOperationType extProtOperationType = ExtProtOperationType.None, ViewContext viewContext = null, long? islSid = null)
    {
        var db = executor.ServiceProvider.GetRequiredService<IDataContext>();
        var cache = executor.ServiceProvider.GetRequiredService<UserCachingService>();
        executor.User = CreatePrincipal(userId, islSid);
        var user = await cache.GetUserAsync(userId);
        var deloContext = new DeloContext(user, viewContext, null, extProtOperationType, true, executor.UserData);
        executor.UserData.Add("DELO_CONTEXT", deloContext);
        var result = await executor.ExecuteAsync(graphql, null, true, true);
        return (result, db);
    }
    /// <summary>
    /// Callback receives only the result; this overload uses the default ExtProtOperationType.None
    /// and rollback.
    /// </summary>
    public async Task BaseTestQuery(string graphql, long userId, Action<ExecutionResult> func, ExtProtOperationType extProtOperationType = ExtProtOperationType.None)
    {
        await TestQuery(async executor =>
        {
            var (result, _) = await BaseTestQuery(executor, graphql, userId,extProtOperationType);
            func(result);
        });
    }
    
    /// <summary>
    /// Same as the overload above, plus a ViewContext forwarded into DeloContext.
    /// </summary>
    public async Task BaseTestQuery(string graphql, long userId, ViewContext viewContext, Action<ExecutionResult> func, ExtProtOperationType extProtOperationType = ExtProtOperationType.None)
    {
        await TestQuery(async executor =>
        {
            var (result, _) = await BaseTestQuery(executor, graphql, userId, extProtOperationType, viewContext);
            func(result);
        });
    }
    
    /// <summary>
    /// Callback also receives the scoped IDataContext, so it can check database state before
    /// rollback.
    /// </summary>
    public async Task BaseTestQuery(string graphql, long userId, Action<ExecutionResult, IDataContext> func, ExtProtOperationType extProtOperationType = ExtProtOperationType.None)
    {
        await TestQuery(async executor =>
        {
            var (result, db) = await BaseTestQuery(executor, graphql, userId,extProtOperationType);
            func(result, db);
        });
    }
    
    /// <summary>
    /// Passes islSid to the principal. It is the only query overload that passes false for
    /// useTransactionWithRollback.
    /// </summary>
    public async Task BaseTestQuery(string graphql, long userId, long islSid, Action<ExecutionResult, IDataContext> func, ExtProtOperationType extProtOperationType = ExtProtOperationType.None)
    {
        await TestQuery(async executor =>
        {
            var (result, db) = await BaseTestQuery(executor, graphql, userId, extProtOperationType, null, islSid);
            func(result, db);
        }, false);
    }
    
    /// <summary>
    /// ViewContext plus data context variant, with rollback on.
    /// </summary>
    public async Task BaseTestQuery(string graphql, long userId, ViewContext viewContext, Action<ExecutionResult, IDataContext> func, ExtProtOperationType extProtOperationType = ExtProtOperationType.None)
    {
        await TestQuery(async executor =>
        {
            var (result, db) = await BaseTestQuery(executor, graphql, userId,extProtOperationType, viewContext);
            func(result, db);
        });
    }
    
    /// <summary>
    /// Wraps a single query and callback as a one-step list for BaseMutationQueryInner.
    /// </summary>
    private async Task BaseMutationQuery(
        string graphql,
        long userId,
        Action<Dictionary<string, object?>, IDataContext> func,
        bool useTransactionWithRollback = true,
        bool verifyRights = true,
        long? islSid = null)
    {
        await BaseMutationQueryInner(new List<(string, Action<Dictionary<string, object?>, IDataContext>)>
        {
            new(graphql, func),
        }, userId, useTransactionWithRollback, verifyRights, islSid);
    }
    
    /// <summary>
    /// Two steps in one scope: the second query runs after the first callback, in the same
    /// transaction. Verify-rights and islSid take their defaults.
    /// </summary>
    private async Task BaseMutationQuery(
        string graphql,
        string graphql2,
        long userId,
        Action<Dictionary<string, object?>, IDataContext> func,
        Action<Dictionary<string, object?>, IDataContext> func2,
        bool useTransactionWithRollback = true)
    {
        await BaseMutationQueryInner(new List<(string, Action<Dictionary<string, object?>, IDataContext>)>
        {
            new(graphql, func),
            new(graphql2, func2)
        }, userId, useTransactionWithRollback);
    }
    
    /// <summary>
    /// Unpacks the payload for the callback. The (bool) cast unboxes, so success must be a non-null
    /// JSON boolean; message and messageCode must be strings or null. Example:
    /// {"success":false,"message":"Denied","messageCode":"E1"} calls func(false, "Denied", "E1",
    /// db).
    /// </summary>
    public async Task BaseMutationQuery(
        string graphql,
        long userId,
        long? islSid,
        Action<bool, string?, string?, IDataContext> func,
        bool useTransactionWithRollback = true,
        bool verifyRights = true)
    {
        await BaseMutationQuery(graphql, userId, 
            (Dictionary<string, object?> dict, IDataContext db) =>
            {
                func((bool)dict[TestsSetupGql.success], (string)dict[TestsSetupGql.message], (string)dict[TestsSetupGql.messageCode], db);
            },
            useTransactionWithRollback,
            verifyRights, 
            islSid);
    }
    
    /// <summary>
    /// Same as the overload above, without islSid.
    /// </summary>
    public async Task BaseMutationQuery(
        string graphql,
        long userId,
        Action<bool, string?, string?, IDataContext> func,
        bool useTransactionWithRollback = true,
        bool verifyRights = true)
    {
        await BaseMutationQuery(graphql, userId, 
            (Dictionary<string, object?> dict, IDataContext db) =>
            {
                func((bool)dict[TestsSetupGql.success], (string)dict[TestsSetupGql.message], (string)dict[TestsSetupGql.messageCode], db);
            },
            useTransactionWithRollback,
            verifyRights);
    }
    
    /// <summary>
    /// Uses the provider-based inner runner, so the callback can resolve any scoped service, not
    /// only IDataContext.
    /// </summary>
    public async Task BaseMutationQuery3(
        string graphql,
        long userId,
        Action<bool, string?, string?, IServiceProvider> func,
        bool useTransactionWithRollback = true,
        bool verifyRights = true)
    {
        await BaseMutationQueryInner2(new List<(string, Action<Dictionary<string, object?>, IServiceProvider>)>
        {
            new(graphql, (dict, provider) =>
                {
                    func((bool)dict[TestsSetupGql.success], (string)dict[TestsSetupGql.message], 
                        (string)dict[TestsSetupGql.messageCode],provider);
                })
        }, userId, useTransactionWithRollback, verifyRights);
    }
    
    /// <summary>
    /// Also passes the raw data member: a JObject for an object, a JArray for a list, a boxed
    /// primitive, or null.
    /// </summary>
    public async Task BaseMutationQuery3(
        string graphql,
        long userId,
        Action<bool, string?, string?, object, IServiceProvider> func,
        bool useTransactionWithRollback = true,
        bool verifyRights = true)
    {
        await BaseMutationQueryInner2(new List<(string, Action<Dictionary<string, object?>, IServiceProvider>)>
        {
            new(graphql, (dict, provider) =>
                    {
                        func((bool)dict[TestsSetupGql.success], (string)dict[TestsSetupGql.message], (string)dict[TestsSetupGql.messageCode], 
                            dict[TestsSetupGql.data],provider);
                    })
        }, userId, useTransactionWithRollback, verifyRights);
    }

    /// <summary>
    /// Casts the data member to JObject, so a list-valued data throws InvalidCastException.
    /// Verify-rights is not exposed and stays true.
    /// </summary>
    public async Task BaseMutationQuery(
        string graphql,
        long userId,
        Action<bool, string?, string?, JObject?, IDataContext> func,
        bool useTransactionWithRollback = true)
    {
        await BaseMutationQuery(graphql, userId,
            (Dictionary<string, object?> dict, IDataContext db) =>
            {
                func((bool)dict[TestsSetupGql.success], (string)dict[TestsSetupGql.message], (string)dict[TestsSetupGql.messageCode],
                    (JObject?)dict[TestsSetupGql.data],
                    db);
            }, useTransactionWithRollback);
    }
    
    /// <summary>
    /// Same as the overload above, but reads the customData member instead of data.
    /// </summary>
    public async Task BaseMutationQueryCustom(
        string graphql,
        long userId,
        Action<bool, string?, string?, JObject?, IDataContext> func,
        bool useTransactionWithRollback = true)
    {
        await BaseMutationQuery(graphql, userId,
            (Dictionary<string, object?> dict, IDataContext db) =>
            {
                func((bool)dict[TestsSetupGql.success], (string)dict[TestsSetupGql.message], (string)dict[TestsSetupGql.messageCode],
                    (JObject?)dict[customData],
                    db);
            }, useTransactionWithRollback);
    }

    /// <summary>
    /// Passes data as text: JSON text for tokens, and null when the member's value is null. The
    /// member itself must still be selected.
    /// </summary>
    public async Task BaseMutationQuery2(
        string graphql,
        long userId,
        Action<bool, string?, string?, string?, IDataContext> func,
        bool useTransactionWithRollback = true)
    {
        await BaseMutationQuery(graphql, userId,
            (Dictionary<string, object?> dict, IDataContext db) =>
            {
                func((bool)dict[TestsSetupGql.success], (string)dict[TestsSetupGql.message], (string)dict[TestsSetupGql.messageCode],
                    dict[TestsSetupGql.data]?.ToString(),
                    db);
            }, useTransactionWithRollback);
    }


    /// <summary>
    /// Two mutations in one scope, each with its own unpacking callback. Both must return success,
    /// message and messageCode.
    /// </summary>
    public async Task BaseMutationQuery(
        string graphql,
        string graphql2,
        long userId,
        Action<bool, string?, string?, IDataContext> func,
        Action<bool, string?, string?, IDataContext> func2,
        bool useTransactionWithRollback = true)
    {
        await BaseMutationQuery(graphql, graphql2, userId,
            (Dictionary<string, object?> dict, IDataContext db) =>
            {
                func((bool)dict[TestsSetupGql.success], (string)dict[TestsSetupGql.message], (string)dict[TestsSetupGql.messageCode],
                    db);
            }, 
            (Dictionary<string, object?> dict, IDataContext db) =>
            {
                func2((bool)dict[success], (string)dict[message], (string)dict[messageCode],
                    db);
            }, 
            useTransactionWithRollback);
    }

    /// <summary>
    /// Two-step variant whose callbacks also get each response's data member cast to JObject.
    /// </summary>
    public async Task BaseMutationQuery(
        string graphql,
        string graphql2,
        long userId,
        Action<bool, string?, string?, JObject?, IDataContext> func,
        Action<bool, string?, string?, JObject?, IDataContext> func2,
        bool useTransactionWithRollback = true)
    {
        await BaseMutationQuery(graphql, graphql2, userId,
            (Dictionary<string, object?> dict, IDataContext db) =>
            {
                func((bool)dict[success], (string)dict[message], (string)dict[messageCode],
                    (JObject?)dict[data],
                    db);
            },
            (Dictionary<string, object?> dict, IDataContext db) =>
            {
                func2((bool)dict[success], (string)dict[message], (string)dict[messageCode],
                    (JObject?)dict[data],
                    db);
            },
            useTransactionWithRollback);
    }

    /// <summary>
    /// Forwards to OneTimeSetUpBase with a configuration callback that does nothing and a fixed set
    /// of trailing arguments.
    /// </summary>
    public void OneTimeSetUp(IServiceCollection services, Action<IServiceCollection> addServices, bool isCustomQueries, params string[] dataSql)
    {
        OneTimeSetUpBase(services, addServices, _=>{}, isCustomQueries, true, "", true, true, dataSql);
    }
    
    /// <summary>
    /// addConfiguration may be null, since it is invoked with ?.; the fixed trailing arguments
    /// differ from the overload above.
    /// </summary>
    public void OneTimeSetUp(IServiceCollection services, Action<IServiceCollection> addServices,
        Action<IConfigurationBuilder> addConfiguration, bool isCustomQueries, params string[] dataSql)
    {
        OneTimeSetUpBase(services, addServices, builder =>
        {
            addConfiguration?.Invoke(builder);
        }, isCustomQueries, true, "", true, false, false, dataSql);
    }
}
