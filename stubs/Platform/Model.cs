// Stand-in for the Briraria storage model that the platform's generator would emit: one entity,
// User, on table users(id, name), with the user context and caching service around it.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Platform.Storage.Constants;
using Briraria.Delo.Platform.Storage.Model;
using GraphQLParser.AST;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Delo.Platform.Storage.Model
{
    public class User
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public interface IDataContext
    {
        DatabaseFacade Database { get; }
        DbSet<User> Users { get; }
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    public class DataContext : DbContext, IDataContext
    {
        public DataContext(DbContextOptions options) : base(options)
        {
        }

        public DbSet<User> Users { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<User>(entity =>
            {
                entity.ToTable("users");
                entity.Property(u => u.Id).HasColumnName("id").ValueGeneratedNever();
                entity.Property(u => u.Name).HasColumnName("name");
            });
        }
    }

    public interface IRefFileEds
    {
    }

    public class DefaultBusinessBlobApi : Briraria.Platform.Storage.Blob.IBusinessBlobApi
    {
    }
}

namespace Briraria.Delo.Platform.Storage.Constants
{
    public enum ExtProtOperationType
    {
        None,
        Create
    }
}

namespace Briraria.Delo.Platform.Storage.Middlewares
{
    public class ViewContext
    {
    }

    /// <summary>
    /// The user and operation that GraphQL resolvers run for, kept in the user data under
    /// "DELO_CONTEXT".
    /// </summary>
    public class DeloContext
    {
        public DeloContext(User user, OperationType operationType, ExtProtOperationType extProtOperationType,
            bool isTest, IDictionary<string, object?> userData)
            : this(user, null, operationType, extProtOperationType, isTest, userData)
        {
        }

        public DeloContext(User user, ViewContext viewContext, OperationType? operationType,
            ExtProtOperationType extProtOperationType, bool isTest, IDictionary<string, object?> userData)
        {
            User = user;
            ViewContext = viewContext;
            OperationType = operationType;
            ExtProtOperationType = extProtOperationType;
            IsTest = isTest;
            UserData = userData;
        }

        public User User { get; }
        public ViewContext ViewContext { get; }
        public OperationType? OperationType { get; }
        public ExtProtOperationType ExtProtOperationType { get; }
        public bool IsTest { get; }
        public IDictionary<string, object?> UserData { get; }
    }
}

namespace Briraria.Delo.Platform.Storage.Services
{
    public class ApplicationInfo
    {
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Caching
{
    public class UserCachingService
    {
        private readonly IDataContext _dataContext;

        public UserCachingService(IDataContext dataContext)
        {
            _dataContext = dataContext;
        }

        public Task<User> GetUserAsync(long id)
        {
            return _dataContext.Users.FirstOrDefaultAsync(u => u.Id == id);
        }
    }
}
