// Stand-in for EFCore.BulkExtensions, which the registry does not serve: only the members that
// src calls, handing the work to EF Core on the given context.
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace EFCore.BulkExtensions
{
    /// <summary>
    /// Settings for a bulk copy into SQL Server; EF Core's SaveChanges does not use them.
    /// </summary>
    public class BulkConfig
    {
        public int? BulkCopyTimeout { get; set; }
        public bool SetOutputIdentity { get; set; }
        public SqlBulkCopyOptions SqlBulkCopyOptions { get; set; }
    }

    public static class DbContextBulkExtensions
    {
        public static Task BulkInsertAsync<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null, Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default)
            where T : class
        {
            return SaveAsync(context, entities, EntityState.Added, progress, cancellationToken);
        }

        public static Task BulkInsertAsync<T>(this DbContext context, IList<T> entities, Action<BulkConfig> bulkAction, Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default)
            where T : class
        {
            return context.BulkInsertAsync(entities, Configure(bulkAction), progress, type, cancellationToken);
        }

        public static Task BulkUpdateAsync<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null, Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default)
            where T : class
        {
            return SaveAsync(context, entities, EntityState.Modified, progress, cancellationToken);
        }

        public static Task BulkUpdateAsync<T>(this DbContext context, IList<T> entities, Action<BulkConfig> bulkAction, Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default)
            where T : class
        {
            return context.BulkUpdateAsync(entities, Configure(bulkAction), progress, type, cancellationToken);
        }

        private static BulkConfig Configure(Action<BulkConfig> bulkAction)
        {
            var bulkConfig = new BulkConfig();
            bulkAction(bulkConfig);
            return bulkConfig;
        }

        /// <summary>
        /// Saves the entities in the given state inside whatever transaction the caller began, then
        /// detaches them so that a long conversion does not keep every row tracked.
        /// </summary>
        private static async Task SaveAsync<T>(DbContext context, IList<T> entities, EntityState state, Action<decimal>? progress, CancellationToken cancellationToken)
            where T : class
        {
            foreach (var entity in entities)
            {
                context.Entry(entity).State = state;
            }
            try
            {
                await context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                foreach (var entity in entities)
                {
                    context.Entry(entity).State = EntityState.Detached;
                }
            }
            progress?.Invoke(1);
        }
    }
}
