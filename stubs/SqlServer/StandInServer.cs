// SQL Server stand-in (SQLite underneath), used for tests and local runs (build with -p:SqlServerStandIn=true).
// The "server": each catalog (Initial Catalog/Database) is one SQLite file in a folder (setting
// SQLSERVER_STANDIN_DIR, default <temp>/sqlserver-standin); logins and passwords live in _server.sqlite there
// and are checked on every open; the T-SQL the engine sends (SET ROWCOUNT/GOTO batched deletes, ALTER/CREATE
// LOGIN, "s"-format date strings compared with datetime2 columns) and the SQL Server column types of its
// migrations are turned into SQLite with the same effect.
using System.Collections.Concurrent;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;
#pragma warning disable EF1001 // SqliteDatabaseCreator is "internal API" (public, in an .Internal namespace)

namespace SqlServerStandIn
{
    public static class StandInServer
    {
        static string _folder;

        /// <summary>Folder of the catalog files and the login store: set here, else the environment
        /// variable SQLSERVER_STANDIN_DIR, else &lt;temp&gt;/sqlserver-standin.</summary>
        public static string Folder
        {
            get => _folder ?? (Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR") is { Length: > 0 } d ? d : Path.Combine(Path.GetTempPath(), "sqlserver-standin"));
            set => _folder = value;
        }

        /// <summary>A SQL login unknown to the server is created (as a server admin) with the password of its
        /// first connection, unless SQLSERVER_STANDIN_CREATE_LOGINS is "false"; then only logins made by
        /// SetLogin or CREATE LOGIN open.</summary>
        public static bool CreateUnknownLogins => !string.Equals(Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_CREATE_LOGINS"), "false", StringComparison.OrdinalIgnoreCase);

        /// <summary>The SQLite file of a catalog (case-insensitive name, "master" when none is given).</summary>
        public static string CatalogPath(string catalog)
        {
            var name = string.IsNullOrWhiteSpace(catalog) ? "master" : catalog.Trim().ToLowerInvariant();
            return Path.Combine(Folder, Regex.Replace(name, @"[^a-z0-9._-]", "_") + ".db");
        }

        /// <summary>Creates or updates a login (for seeding in tests and runs).</summary>
        public static void SetLogin(string name, string password, bool isAdmin = true)
            => ServerDb(c => Exec(c, "INSERT INTO Logins VALUES($n,$p,$a) ON CONFLICT(Name) DO UPDATE SET Password=$p, IsAdmin=$a", name, password, isAdmin ? 1 : 0));

        /// <summary>The current password of a login, null when it does not exist.</summary>
        public static string GetLoginPassword(string name) => ServerDb(c => Scalar(c, "SELECT Password FROM Logins WHERE Name=$n", name) as string);

        internal static string SqliteConnectionString(SqlConnectionStringBuilder b, string catalog)
        {
            Directory.CreateDirectory(Folder);
            return new SqliteConnectionStringBuilder
            {
                DataSource = CatalogPath(catalog), Mode = SqliteOpenMode.ReadWriteCreate, Pooling = b.Pooling,
                DefaultTimeout = (int)b["Command Timeout"]
            }.ToString();
        }

        /// <summary>The login check of an open: a token (Entra ID / managed identity) or an integrated/Entra
        /// "Authentication" needs no password; a SQL login must exist with exactly that password.</summary>
        internal static void Authenticate(SqlConnectionStringBuilder b, string accessToken)
        {
            if (!string.IsNullOrEmpty(accessToken)) return;
            var user = LoginName(b);
            if (user.Length == 0)
            {
                if (b.IntegratedSecurity || ((string)b["Authentication"]).StartsWith("Active Directory", StringComparison.OrdinalIgnoreCase)) return;
                throw new SqlException(18456, "Login failed for user ''.");
            }
            var stored = ServerDb(c =>
            {
                if (Scalar(c, "SELECT Password FROM Logins WHERE Name=$n", user) is string p) return p;
                if (!CreateUnknownLogins) return null;
                Exec(c, "INSERT OR IGNORE INTO Logins VALUES($n,$p,1)", user, b.Password);
                return Scalar(c, "SELECT Password FROM Logins WHERE Name=$n", user) as string;
            });
            if (stored == null || !string.Equals(stored, b.Password, StringComparison.Ordinal))
                throw new SqlException(18456, $"Login failed for user '{user}'.");
        }

        /// <summary>The login of a connection string; as on Azure SQL, "User ID=name@server" is login "name".</summary>
        internal static string LoginName(SqlConnectionStringBuilder b)
        {
            var (user, at) = (b.UserID, b.UserID.LastIndexOf('@'));
            var server = Regex.Replace(b.DataSource, @"^\w+:", "").Split('.', ',', '\\')[0];
            return at > 0 && string.Equals(user[(at + 1)..], server, StringComparison.OrdinalIgnoreCase) ? user[..at] : user;
        }

        static readonly Regex LoginRx = new(@"^\s*(ALTER|CREATE)\s+LOGIN\s+(\[(?:[^\]]|\]\])+\]|[\w@#$]+)\s+WITH\s+PASSWORD\s*=\s*N?'((?:[^']|'')*)'(?:\s*,?\s*OLD_PASSWORD\s*=\s*N?'((?:[^']|'')*)')?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>ALTER/CREATE LOGIN ... WITH PASSWORD (false: not such a statement). An admin (token or admin login)
        /// may change any login, a login its own with OLD_PASSWORD; errors as SQL Server's (15151, 15025, 15247).</summary>
        internal static bool TryRunLoginStatement(string sql, SqlConnectionStringBuilder caller, string accessToken)
        {
            var m = LoginRx.Match(sql);
            if (!m.Success) return false;
            var name = m.Groups[2].Value.StartsWith('[') ? m.Groups[2].Value[1..^1].Replace("]]", "]") : m.Groups[2].Value;
            string Lit(Group g) => g.Success ? g.Value.Replace("''", "'") : null;
            var (password, oldPassword) = (Lit(m.Groups[3]), Lit(m.Groups[4]));
            ServerDb(c =>
            {
                var admin = !string.IsNullOrEmpty(accessToken) || Convert.ToInt64(Scalar(c, "SELECT IsAdmin FROM Logins WHERE Name=$n", LoginName(caller)) ?? 0L) == 1;
                var current = Scalar(c, "SELECT Password FROM Logins WHERE Name=$n", name) as string;
                if (m.Groups[1].Value.Equals("CREATE", StringComparison.OrdinalIgnoreCase))
                {
                    if (!admin) throw new SqlException(15247, "User does not have permission to perform this action.", 16);
                    if (current != null) throw new SqlException(15025, $"The server principal '{name}' already exists.", 16);
                    return Exec(c, "INSERT INTO Logins VALUES($n,$p,0)", name, password);
                }
                var self = string.Equals(name, LoginName(caller), StringComparison.OrdinalIgnoreCase) && oldPassword != null && oldPassword == current;
                if (current == null || !(admin || self))
                    throw new SqlException(15151, $"Cannot alter the login '{name}', because it does not exist or you do not have permission.", 16);
                return Exec(c, "UPDATE Logins SET Password=$p WHERE Name=$n", name, password);
            });
            return true;
        }

        static readonly Regex BatchedRx = new(@"SET\s+ROWCOUNT\s+\d+\s*;?\s*(\w+)\s*:\s*((?:DELETE|UPDATE)\b(?:[^;']|'(?:[^']|'')*')*?)\s*;?\s*IF\s+@@ROWCOUNT\s*>\s*0\s+GOTO\s+\1\s*;?\s*SET\s+ROWCOUNT\s+0\s*;?", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex NoCountRx = new(@"\bSET\s+NOCOUNT\s+(ON|OFF)\s*;?", RegexOptions.IgnoreCase);
        static readonly Regex TokenRx = new(@"'(?:[^']|'')*'|(?<![\w\]])N(?='(?:[^']|'')*')|(?<![\w.\]""])(?:\[dbo\]|dbo)\.", RegexOptions.IgnoreCase);

        /// <summary>T-SQL -> SQLite: the "SET ROWCOUNT n; l: DELETE ...; IF @@ROWCOUNT > 0 GOTO l; SET ROWCOUNT 0" loop
        /// deletes every matching row, as one DELETE does; SET NOCOUNT goes; N'..' loses the N; dbo. goes. GETUTCDATE(),
        /// NEWID(), LEN() are functions registered per connection; [brackets] are SQLite syntax already.</summary>
        public static string RewriteTSql(string sql)
            => TokenRx.Replace(NoCountRx.Replace(BatchedRx.Replace(sql, "$2;"), ""), m => m.Value.StartsWith('\'') ? m.Value : "");

        static readonly ConcurrentDictionary<string, bool> WalDone = new();

        /// <summary>Per open: T-SQL functions (for raw SQL and migration defaults) and WAL (parallel writers).</summary>
        internal static void PrepareConnection(SqliteConnection c)
        {
            static string Fmt(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            c.CreateFunction("GETUTCDATE", () => Fmt(DateTime.UtcNow));
            c.CreateFunction("SYSUTCDATETIME", () => Fmt(DateTime.UtcNow));
            c.CreateFunction("GETDATE", () => Fmt(DateTime.Now));
            c.CreateFunction("SYSDATETIME", () => Fmt(DateTime.Now));
            c.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant());
            c.CreateFunction("LEN", (string s) => s?.TrimEnd(' ').Length, true);
            if (WalDone.TryAdd(c.DataSource, true))
                using (var cmd = c.CreateCommand()) { cmd.CommandText = "PRAGMA journal_mode=WAL;"; cmd.ExecuteNonQuery(); }
        }

        static readonly Regex CompareRx = new(@"[""\[`]?(\w+)[""\]`]?\s*(?:<=|>=|<>|!=|=|<|>)\s*(@\w+)", RegexOptions.Compiled);
        static readonly ConditionalWeakTable<IModel, HashSet<string>> DateColumns = new();

        /// <summary>SQL Server converts a string compared with a datetime2 column to a date; SQLite compares text. So a
        /// string parameter compared with a DateTime column (e.g. ToString("s")) becomes EF Sqlite's stored form.</summary>
        internal static void NormalizeDateParameters(DbCommand cmd, IModel model)
        {
            if (model == null || cmd.Parameters.Count == 0) return;
            var cols = DateColumns.GetValue(model, md => md.GetEntityTypes().SelectMany(e => e.GetProperties())
                .GroupBy(p => p.GetColumnName(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.All(p => (Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType) == typeof(DateTime)))
                .Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase));
            foreach (Match m in CompareRx.Matches(cmd.CommandText))
            {
                if (!cols.Contains(m.Groups[1].Value)) continue;
                var p = cmd.Parameters.Cast<DbParameter>().FirstOrDefault(x => x.ParameterName == m.Groups[2].Value || "@" + x.ParameterName == m.Groups[2].Value);
                if (p?.Value is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
                    p.Value = d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>UseSqlServer -> UseSqlite on the catalog's file, plus login check, T-SQL rewriting, SQL Server
        /// migration types and "a database exists once you can log in to it".</summary>
        internal static DbContextOptionsBuilder Configure(DbContextOptionsBuilder options, string connectionString, DbConnection connection, Action<SqlServerDbContextOptionsBuilder> sqlServerOptionsAction)
        {
            void Sqlite(SqliteDbContextOptionsBuilder o) => sqlServerOptionsAction?.Invoke(new SqlServerDbContextOptionsBuilder(o));
            SqlConnectionStringBuilder b; string token = null;
            if (connection != null && connection is not SqlConnection)
            {
                options.UseSqlite(connection, Sqlite);   // a plain SQLite connection: no login to check
                b = null;
            }
            else
            {
                if (connection is SqlConnection sc) { connectionString = sc.RawConnectionString; token = sc.AccessToken; }
                b = new SqlConnectionStringBuilder(connectionString ?? "");
                options.UseSqlite(SqliteConnectionString(b, b.InitialCatalog), Sqlite);
            }
            options.AddInterceptors(new StandInInterceptor(b, token));
            options.ReplaceService<IMigrationsSqlGenerator, StandInMigrationsSqlGenerator>();
            options.ReplaceService<IRelationalDatabaseCreator, StandInDatabaseCreator>();
            // The migrations' model snapshot is SQL Server's; compared with the SQLite model it always differs.
            options.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
            return options;
        }

        static readonly ConcurrentDictionary<string, bool> ServerDbReady = new();

        static T ServerDb<T>(Func<SqliteConnection, T> action)
        {
            Directory.CreateDirectory(Folder);
            using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(Folder, "_server.sqlite") }.ToString());
            c.Open();
            if (ServerDbReady.TryAdd(c.DataSource, true))
                Exec(c, "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS Logins(Name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, Password TEXT NOT NULL, IsAdmin INTEGER NOT NULL)");
            return action(c);
        }

        static SqliteCommand Cmd(SqliteConnection c, string sql, object[] args)
        {
            var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + "npa"[i], args[i] ?? DBNull.Value);
            return cmd;
        }
        static int Exec(SqliteConnection c, string sql, params object[] args) { using var cmd = Cmd(c, sql, args); return cmd.ExecuteNonQuery(); }
        static object Scalar(SqliteConnection c, string sql, params object[] args) { using var cmd = Cmd(c, sql, args); return cmd.ExecuteScalar(); }
    }

    /// <summary>Per context: login check on the first open, connection set-up, T-SQL rewriting of every command.</summary>
    internal sealed class StandInInterceptor : IDbConnectionInterceptor, IDbCommandInterceptor
    {
        readonly SqlConnectionStringBuilder _login; readonly string _token;
        bool _opened;
        public StandInInterceptor(SqlConnectionStringBuilder login, string token) { _login = login; _token = token; }

        public InterceptionResult ConnectionOpening(DbConnection connection, ConnectionEventData eventData, InterceptionResult result)
        {
            // Reopened, the context takes its pooled session back, which ALTER LOGIN does not end, as on SQL Server.
            if (_login != null && !_opened) StandInServer.Authenticate(_login, _token);
            _opened = true;
            return result;
        }
        public ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection connection, ConnectionEventData eventData, InterceptionResult result, CancellationToken cancellationToken = default)
            => new(ConnectionOpening(connection, eventData, result));
        public void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            if (connection is SqliteConnection s) StandInServer.PrepareConnection(s);
        }
        public Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            ConnectionOpened(connection, eventData);
            return Task.CompletedTask;
        }

        void Rewrite(DbCommand cmd, CommandEventData eventData)
        {
            if (StandInServer.TryRunLoginStatement(cmd.CommandText, _login ?? new SqlConnectionStringBuilder(), _login == null ? "(sqlite)" : _token))
            {
                cmd.CommandText = "SELECT 0 WHERE 0;";   // nothing left to run; ExecuteNonQuery returns -1 as for DDL
                return;
            }
            var sql = StandInServer.RewriteTSql(cmd.CommandText);
            if (sql != cmd.CommandText) cmd.CommandText = sql;
            StandInServer.NormalizeDateParameters(cmd, eventData.Context?.Model);
        }

        public InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result) { Rewrite(command, eventData); return result; }
        public InterceptionResult<object> ScalarExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<object> result) { Rewrite(command, eventData); return result; }
        public InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result) { Rewrite(command, eventData); return result; }
        public ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default) { Rewrite(command, eventData); return new(result); }
        public ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<object> result, CancellationToken cancellationToken = default) { Rewrite(command, eventData); return new(result); }
        public ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default) { Rewrite(command, eventData); return new(result); }
    }

    /// <summary>SQL Server migrations as SQLite DDL: SQL Server types become the types EF Sqlite uses for the same CLR
    /// types (TEXT/INTEGER/REAL/BLOB); text and uniqueidentifier columns get COLLATE NOCASE (SQL Server's default
    /// collation is case-insensitive); an IDENTITY primary key becomes INTEGER PRIMARY KEY AUTOINCREMENT.</summary>
    internal sealed class StandInMigrationsSqlGenerator : SqliteMigrationsSqlGenerator
    {
        public StandInMigrationsSqlGenerator(MigrationsSqlGeneratorDependencies dependencies, IRelationalAnnotationProvider annotations) : base(dependencies, annotations) { }

        protected override void Generate(CreateTableOperation operation, IModel model, MigrationCommandListBuilder builder, bool terminate = true)
        {
            if (operation.PrimaryKey?.Columns.Length == 1
                && operation.Columns.FirstOrDefault(c => c.Name == operation.PrimaryKey.Columns[0]) is { } key
                && key["SqlServer:Identity"] != null && key["Sqlite:Autoincrement"] == null)
                key.AddAnnotation("Sqlite:Autoincrement", true);
            base.Generate(operation, model, builder, terminate);
        }

        protected override void ColumnDefinition(string schema, string table, string name, ColumnOperation operation, IModel model, MigrationCommandListBuilder builder)
        {
            if (operation.ColumnType != null)
            {
                var type = Regex.Match(operation.ColumnType, @"^\s*\[?(\w+)").Groups[1].Value.ToLowerInvariant();
                var text = type is "nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text" or "uniqueidentifier" or "sysname";
                operation.ColumnType = type switch
                {
                    _ when text => "TEXT",
                    "xml" or "datetime2" or "datetime" or "smalldatetime" or "date" or "time" or "datetimeoffset"
                        or "decimal" or "numeric" or "money" or "smallmoney" or "sql_variant" or "hierarchyid" => "TEXT",
                    "bit" or "tinyint" or "smallint" or "int" or "bigint" => "INTEGER",
                    "float" or "real" => "REAL",
                    "varbinary" or "binary" or "image" or "rowversion" or "timestamp" => "BLOB",
                    _ => operation.ColumnType.Replace("(max)", "", StringComparison.OrdinalIgnoreCase)
                };
                if (text)
                    operation.Collation = operation.Collation switch
                    {
                        null or "NOCASE" => "NOCASE",
                        var c when c.Contains("_CI", StringComparison.OrdinalIgnoreCase) => "NOCASE",
                        var c when c.Contains("_CS", StringComparison.OrdinalIgnoreCase) || c.Contains("_BIN", StringComparison.OrdinalIgnoreCase) => null,
                        var c => c
                    };
            }
            base.ColumnDefinition(schema, table, name, operation, model, builder);
        }
    }

    /// <summary>Catalog files are made on first open; Exists opens (runs the login check: CanConnect is false for a
    /// wrong password, as on SQL Server).</summary>
    internal sealed class StandInDatabaseCreator : SqliteDatabaseCreator
    {
        public StandInDatabaseCreator(RelationalDatabaseCreatorDependencies dependencies, ISqliteRelationalConnection connection, IRawSqlCommandBuilder rawSqlCommandBuilder)
            : base(dependencies, connection, rawSqlCommandBuilder) { }

        public override bool Exists()
        {
            Dependencies.Connection.Open();
            Dependencies.Connection.Close();
            return true;
        }
    }
}
