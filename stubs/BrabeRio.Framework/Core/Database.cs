// Stand-in for the maker's BrabeRio.Core database layer (not served by any registry):
// contexts found by locator types, entity types found by IEntity<TLocator>, repositories on EF Core.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrabeRio.Core.Database;

namespace BrabeRio.Core.Database
{
    /// <summary>Marker type that names one database context.</summary>
    public interface IDbContextLocator
    {
    }

    /// <summary>Marker: an entity type of the context that TLocator names.</summary>
    public interface IEntity<TLocator> where TLocator : IDbContextLocator
    {
    }

    /// <summary>A context whose model holds the IEntity&lt;TLocator&gt; types of the loaded assemblies.</summary>
    public abstract class AppDbContext<TContext, TLocator> : DbContext where TContext : DbContext where TLocator : IDbContextLocator
    {
        protected AppDbContext(DbContextOptions<TContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var entityTypes = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetExportedTypes())
                .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IEntity<TLocator>).IsAssignableFrom(t));
            foreach (var type in entityTypes)
            {
                modelBuilder.Entity(type);
            }
        }
    }

    public interface IRepository<TEntity, TLocator> where TEntity : class
    {
        TEntity? Get(Expression<Func<TEntity, bool>> predicate);

        Task<TEntity?> GetAsync(Expression<Func<TEntity, bool>> predicate);

        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate);

        Task<bool> IsExistsAsync(Expression<Func<TEntity, bool>> predicate);

        TEntity Insert(TEntity entity);

        Task<TEntity> InsertAsync(TEntity entity);

        Task<int> UpdateAsync(TEntity entity);

        /// <summary>A repository on a new context of the same type, connected to another database.</summary>
        IRepository<TEntity, TLocator> Change(string connectionString);
    }

    /// <summary>IRepository on the context that RegisterDbContext registered for TLocator.</summary>
    public sealed class EFCoreRepository<TEntity, TLocator> : IRepository<TEntity, TLocator>, IDisposable where TEntity : class
    {
        private readonly IServiceProvider _services;
        private readonly IServiceScope? _scope;
        private Microsoft.EntityFrameworkCore.DbContext? _context;

        public EFCoreRepository(IServiceProvider services) : this(services, null)
        {
        }

        private EFCoreRepository(IServiceProvider services, IServiceScope? scope)
        {
            _services = services;
            _scope = scope;
        }

        /// <summary>Resolved on first use, since building the context's options may open a connection.</summary>
        private Microsoft.EntityFrameworkCore.DbContext Context => _context ??=
            (Microsoft.EntityFrameworkCore.DbContext)_services.GetRequiredService(DbContextLocators.Get(typeof(TLocator)));

        private DbSet<TEntity> Set => Context.Set<TEntity>();

        public TEntity? Get(Expression<Func<TEntity, bool>> predicate) => Set.AsNoTracking().FirstOrDefault(predicate);

        public Task<TEntity?> GetAsync(Expression<Func<TEntity, bool>> predicate) => Set.AsNoTracking().FirstOrDefaultAsync(predicate);

        public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate) => Set.AsNoTracking().Where(predicate).ToListAsync();

        public Task<bool> IsExistsAsync(Expression<Func<TEntity, bool>> predicate) => Set.AnyAsync(predicate);

        public TEntity Insert(TEntity entity)
        {
            Set.Add(entity);
            Context.SaveChanges();
            return entity;
        }

        public async Task<TEntity> InsertAsync(TEntity entity)
        {
            Set.Add(entity);
            await Context.SaveChangesAsync();
            return entity;
        }

        public Task<int> UpdateAsync(TEntity entity)
        {
            Set.Update(entity);
            return Context.SaveChangesAsync();
        }

        public IRepository<TEntity, TLocator> Change(string connectionString)
        {
            var scope = _services.CreateScope();
            var repository = new EFCoreRepository<TEntity, TLocator>(scope.ServiceProvider, scope);
            repository.Context.Database.SetConnectionString(connectionString);
            return repository;
        }

        public void Dispose() => _scope?.Dispose();
    }

    internal static class DbContextLocators
    {
        private static readonly Dictionary<Type, Type> Contexts = new();

        internal static void Set(Type locator, Type context)
        {
            lock (Contexts)
            {
                Contexts[locator] = context;
            }
        }

        internal static Type Get(Type locator)
        {
            lock (Contexts)
            {
                return Contexts.TryGetValue(locator, out var context)
                    ? context
                    : throw new InvalidOperationException($"No context is registered for {locator.Name}.");
            }
        }
    }
}

namespace BrabeRio.Core.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>Ties TContext to TLocator, so IRepository&lt;TEntity, TLocator&gt; works on it.</summary>
        public static IServiceCollection RegisterDbContext<TContext, TLocator>(this IServiceCollection services)
            where TContext : Microsoft.EntityFrameworkCore.DbContext where TLocator : IDbContextLocator
        {
            DbContextLocators.Set(typeof(TLocator), typeof(TContext));
            services.TryAddScoped(typeof(IRepository<,>), typeof(EFCoreRepository<,>));
            return services;
        }

        /// <summary>The framework's default CORS policy: any origin, header and method.</summary>
        public static IServiceCollection AddBrabeRioCors(this IServiceCollection services)
        {
            return services.AddCors(options =>
                options.AddDefaultPolicy(policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
        }
    }
}
