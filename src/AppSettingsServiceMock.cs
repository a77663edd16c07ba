/*
 * Serves settings for storage tests through the IAppSettings contract. A request first looks for a
 * registered settings provider that knows the requested type and passes the call to its
 * configuration. Otherwise Get and List load from the IAppSettingsService resolved from the
 * service provider and keep the result in a process-wide cache shared by all instances. Cached
 * entries count as fresh for a minute; after that they are reloaded in the background while
 * callers still get the older value. Change subscriptions go only to a provider's configuration
 * and never touch the cache.
 */
using Briraria.Delo.Abstractions.Cfg;
using Briraria.Platform.AppSettings;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Delo.Platform.Storage.Tests.Base
{
    public class AppSettingsServiceMock : IAppSettings
    {
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// RealCfg searches this list in order, and the first provider whose Know accepts the type
        /// wins.
        /// </summary>
        private List<ISettingsProvider> _providers = new();

        public AppSettingsServiceMock(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Joins the two parts without a separator, so type A.B.Foo with instance Default gives
        /// A.B.FooDefault. List passes an empty instance, so its key is the dictionary type's full
        /// name alone.
        /// </summary>
        private static string BuildCacheKey<T>(string instanceID)
        {
            return typeof(T).FullName + instanceID;
        }

        /// <summary>
        /// A null result sends Get and List to the cached service path. The flag has no effect on
        /// the search.
        /// </summary>
        private IAppSettings RealCfg<T>(bool onlyspec = false)
        {
            var provider = _providers.FirstOrDefault(pr => pr.Know(typeof(T)));
            if (provider != null)
                return provider.Cfg;
            return null;
        }

        public T Get<T>(string instanceID = "Default") where T : class, new()
        {
            var mod = RealCfg<T>(true);
            if (mod != null)
            {
                return mod.Get<T>(instanceID);
            }
            return ResultItem.Get<T>(instanceID, () =>
                    _serviceProvider.GetService<IAppSettingsService>().GetAsync<T>(instanceID).Result
            );
        }

        public Dictionary<string, T> List<T>() where T : class, new()
        {
            var mod = RealCfg<T>(true);
            if (mod != null)
            {
                return mod.List<T>();
            }
            return ResultItem.Get<Dictionary<string, T>>("", () =>
                       _serviceProvider.GetService<IAppSettingsService>().GetListAsync<T>().Result
                   );
        }

        public CancellationToken OnChange<T>(T settings) where T : new()
        {
            var mod = RealCfg<T>(false);
            return mod.OnChange<T>(settings);
        }

        public CancellationToken OnListChange<T>(Dictionary<string, T> settingsList, bool observeItems = false) where T : new()
        {
            var mod = RealCfg<T>(false);
            return mod.OnListChange<T>(settingsList, observeItems);
        }


        /// <summary>
        /// Because this dictionary is static, entries last across mock instances and across tests
        /// in the same process.
        /// </summary>
        private static ConcurrentDictionary<string, ResultItem> _known = new();

        private class ResultItem
        {
            /// <summary>
            /// The entry counts as fresh until one minute after its creation or after the start of
            /// its last refresh.
            /// </summary>
            public DateTime expired = DateTime.Now.AddMinutes(1);
            public object Result;
            public Func<object> RefreshFunc;

            public void Refresh()
            {
                if (Result == null || expired < DateTime.Now)
                {
                    // The deadline moves before the load runs, so if the load throws on an entry
                    // that already holds a value, it is not retried for another minute.
                    expired = DateTime.Now.AddMinutes(1);
                    Result = RefreshFunc();
                }
            }

            public static ResultItem Create<T>(string instanceID, Func<object> refreshFunc)
            {
                var fullkey = BuildCacheKey<T>(instanceID);
                ResultItem item = new()
                {
                    RefreshFunc = refreshFunc
                };

                // The item is locked before it is published, so a concurrent Get that finds it
                // with no result waits on this lock until the first load ends.
                lock (item)
                {
                    _known[fullkey] = item;
                    item.Refresh();
                }
                return item;
            }

            /// <summary>
            /// The first request for a key loads synchronously, and so does a later one while nothing
            /// is loaded. Otherwise requests return the cached result even when it has expired.
            /// </summary>
            public static T Get<T>(string instanceID, Func<object> refreshFunc)
            {
                var fullkey = BuildCacheKey<T>(instanceID);
                if (!_known.TryGetValue(fullkey, out var item))
                {
                    item = Create<T>(instanceID, refreshFunc);
                }
                else if (item.Result == null)
                {
                    lock (item)
                    {
                        item.Refresh();
                        return (T)item.Result;
                    }
                }
                else
                {
                    if (item.expired < DateTime.Now)
                    {
                        // The reload runs off the caller's thread, and this call returns the
                        // expired value below.
                        Task.Run(item.Refresh);
                    }
                }
                return (T)item.Result;
            }
        }

        private interface ISettingsProvider
        {
            bool Know(Type t);
            IAppSettings Cfg { get; }
        }

    }
}
