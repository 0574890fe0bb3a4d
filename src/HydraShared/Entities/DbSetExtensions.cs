using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace HydraShared.Entities
{
    public static class DbSetExtensions
    {
        /// <summary>
        /// Inserts the entity, or copies its values onto the stored row with the same key.
        /// </summary>
        public static async Task AddOrUpdateAsync<T>(this DbSet<T> set, T entity) where T : class
        {
            var context = set.GetService<ICurrentDbContext>().Context;
            var key = context.Model.FindEntityType(typeof(T))!.FindPrimaryKey()!.Properties
                .Select(p => p.PropertyInfo!.GetValue(entity)).ToArray();
            var stored = await set.FindAsync(key);
            if (stored is null)
            {
                await set.AddAsync(entity);
            }
            else
            {
                context.Entry(stored).CurrentValues.SetValues(entity);
            }
        }
    }
}
