// SQL Server stand-in (SQLite underneath), used for tests and local runs (build with -p:SqlServerStandIn=true).
// The EF Core surface of Microsoft.EntityFrameworkCore.SqlServer that the engine and its migrations call:
// UseSqlServer hands on to the SQLite provider (see StandInServer.cs); index/key/identity settings are kept
// as the same "SqlServer:*" annotations the real provider writes and have no effect on SQLite.
using System.Data.Common;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerDbContextOptionsExtensions
    {
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, Action<SqlServerDbContextOptionsBuilder> sqlServerOptionsAction = null)
            => SqlServerStandIn.StandInServer.Configure(optionsBuilder, null, null, sqlServerOptionsAction);

        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString, Action<SqlServerDbContextOptionsBuilder> sqlServerOptionsAction = null)
            => SqlServerStandIn.StandInServer.Configure(optionsBuilder, connectionString ?? throw new ArgumentNullException(nameof(connectionString)), null, sqlServerOptionsAction);

        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, DbConnection connection, Action<SqlServerDbContextOptionsBuilder> sqlServerOptionsAction = null)
            => SqlServerStandIn.StandInServer.Configure(optionsBuilder, null, connection ?? throw new ArgumentNullException(nameof(connection)), sqlServerOptionsAction);

        public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, string connectionString, Action<SqlServerDbContextOptionsBuilder> sqlServerOptionsAction = null) where TContext : DbContext
            => (DbContextOptionsBuilder<TContext>)UseSqlServer((DbContextOptionsBuilder)optionsBuilder, connectionString, sqlServerOptionsAction);

        public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, DbConnection connection, Action<SqlServerDbContextOptionsBuilder> sqlServerOptionsAction = null) where TContext : DbContext
            => (DbContextOptionsBuilder<TContext>)UseSqlServer((DbContextOptionsBuilder)optionsBuilder, connection, sqlServerOptionsAction);
    }

    public static class SqlServerIndexBuilderExtensions
    {
        public static IndexBuilder IsClustered(this IndexBuilder indexBuilder, bool clustered = true)
            => indexBuilder.HasAnnotation("SqlServer:Clustered", clustered);

        public static IndexBuilder<TEntity> IsClustered<TEntity>(this IndexBuilder<TEntity> indexBuilder, bool clustered = true)
            => indexBuilder.HasAnnotation("SqlServer:Clustered", clustered);

        public static IndexBuilder IncludeProperties(this IndexBuilder indexBuilder, params string[] propertyNames)
            => indexBuilder.HasAnnotation("SqlServer:Include", propertyNames);

        public static IndexBuilder<TEntity> IncludeProperties<TEntity>(this IndexBuilder<TEntity> indexBuilder, params string[] propertyNames)
            => indexBuilder.HasAnnotation("SqlServer:Include", propertyNames);

        public static IndexBuilder<TEntity> IncludeProperties<TEntity>(this IndexBuilder<TEntity> indexBuilder, Expression<Func<TEntity, object>> includeExpression)
            => indexBuilder.HasAnnotation("SqlServer:Include", MemberNames(includeExpression.Body));

        // q => q.A  |  q => new { q.A, q.B }  (value types arrive wrapped in a Convert)
        static string[] MemberNames(Expression e) => e switch
        {
            UnaryExpression u => MemberNames(u.Operand),
            MemberExpression m => new[] { m.Member.Name },
            NewExpression n => n.Arguments.SelectMany(MemberNames).ToArray(),
            _ => throw new ArgumentException("The include expression must name properties: " + e)
        };
    }

    public static class SqlServerKeyBuilderExtensions
    {
        public static KeyBuilder IsClustered(this KeyBuilder keyBuilder, bool clustered = true)
            => keyBuilder.HasAnnotation("SqlServer:Clustered", clustered);

        public static KeyBuilder<TEntity> IsClustered<TEntity>(this KeyBuilder<TEntity> keyBuilder, bool clustered = true)
            => keyBuilder.HasAnnotation("SqlServer:Clustered", clustered);
    }

    public static class SqlServerModelBuilderExtensions
    {
        public static ModelBuilder UseIdentityColumns(this ModelBuilder modelBuilder, long seed = 1, int increment = 1)
            => modelBuilder.HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn)
                           .HasAnnotation("SqlServer:IdentitySeed", seed).HasAnnotation("SqlServer:IdentityIncrement", increment);
    }

    public static class SqlServerPropertyBuilderExtensions
    {
        public static PropertyBuilder UseIdentityColumn(this PropertyBuilder propertyBuilder, long seed = 1, int increment = 1)
            => propertyBuilder.HasAnnotation("SqlServer:ValueGenerationStrategy", SqlServerValueGenerationStrategy.IdentityColumn)
                              .HasAnnotation("SqlServer:IdentitySeed", seed).HasAnnotation("SqlServer:IdentityIncrement", increment);

        public static PropertyBuilder<TProperty> UseIdentityColumn<TProperty>(this PropertyBuilder<TProperty> propertyBuilder, long seed = 1, int increment = 1)
            => (PropertyBuilder<TProperty>)UseIdentityColumn((PropertyBuilder)propertyBuilder, seed, increment);
    }
}

namespace Microsoft.EntityFrameworkCore.Metadata
{
    public enum SqlServerValueGenerationStrategy { None, SequenceHiLo, IdentityColumn, Sequence }
}

namespace Microsoft.EntityFrameworkCore.Infrastructure
{
    /// <summary>The options passed to UseSqlServer's action; forwards what has a SQLite meaning.</summary>
    public class SqlServerDbContextOptionsBuilder
    {
        readonly SqliteDbContextOptionsBuilder _sqlite;
        public SqlServerDbContextOptionsBuilder(SqliteDbContextOptionsBuilder sqlite) => _sqlite = sqlite;

        /// <summary>Retry on transient SQL Server errors; SQLite has none of those, so nothing is retried.</summary>
        public int MaxRetryCount { get; private set; }
        public SqlServerDbContextOptionsBuilder EnableRetryOnFailure() => EnableRetryOnFailure(6);
        public SqlServerDbContextOptionsBuilder EnableRetryOnFailure(int maxRetryCount) { MaxRetryCount = maxRetryCount; return this; }
        /// <summary>
        /// The error numbers are ignored in this stub, and six retries are recorded; the real
        /// provider adds these numbers to the SQL Server errors it treats as transient.
        /// </summary>
        public SqlServerDbContextOptionsBuilder EnableRetryOnFailure(ICollection<int> errorNumbersToAdd) => EnableRetryOnFailure(6);
        /// <summary>
        /// Only the retry count is kept in this stub, and the maximum delay and the extra error
        /// numbers are dropped; the real provider passes all three to its retrying execution
        /// strategy.
        /// </summary>
        public SqlServerDbContextOptionsBuilder EnableRetryOnFailure(int maxRetryCount, TimeSpan maxRetryDelay, IEnumerable<int> errorNumbersToAdd) => EnableRetryOnFailure(maxRetryCount);

        public SqlServerDbContextOptionsBuilder CommandTimeout(int? commandTimeout) { _sqlite.CommandTimeout(commandTimeout); return this; }
        public SqlServerDbContextOptionsBuilder MigrationsAssembly(string assemblyName) { _sqlite.MigrationsAssembly(assemblyName); return this; }
        public SqlServerDbContextOptionsBuilder MigrationsHistoryTable(string tableName, string schema = null) { _sqlite.MigrationsHistoryTable(tableName, schema); return this; }
        public SqlServerDbContextOptionsBuilder UseQuerySplittingBehavior(QuerySplittingBehavior behavior) { _sqlite.UseQuerySplittingBehavior(behavior); return this; }
    }
}
