// SQL Server stand-in (SQLite underneath), used for tests and local runs (build with -p:SqlServerStandIn=true).
// System.Data.SqlClient as the engine calls it: SqlConnection opens the catalog's SQLite file after the
// stand-in's login check (StandInServer.cs), SqlConnectionStringBuilder knows SQL Server's keywords and
// synonyms, and SqlException is what a failed login or refused statement throws.
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;

namespace System.Data.SqlClient
{
    public class SqlConnection : DbConnection
    {
        string _connectionString = "", _accessToken, _database;
        SqliteConnection _inner;
        bool _wasOpened;

        public SqlConnection() { }
        public SqlConnection(string connectionString) => ConnectionString = connectionString;

        /// <summary>As in SqlClient, without the password once opened unless "Persist Security Info" is true.</summary>
        public override string ConnectionString
        {
            get
            {
                if (!_wasOpened || _connectionString.Length == 0) return _connectionString;
                var b = new SqlConnectionStringBuilder(_connectionString);
                if (!b.PersistSecurityInfo) b.Remove("Password");
                return b.ConnectionString;
            }
            set
            {
                if (State != ConnectionState.Closed) throw new InvalidOperationException("The ConnectionString property has not been initialized or the connection is open.");
                var b = new SqlConnectionStringBuilder(value ?? "");
                if (_accessToken != null) CheckTokenAllowed(b);
                _connectionString = value ?? "";
                _wasOpened = false;
            }
        }

        /// <summary>An Entra ID token: the connection opens as that identity, without a SQL login.</summary>
        public string AccessToken
        {
            get => _accessToken;
            set
            {
                if (State != ConnectionState.Closed) throw new InvalidOperationException("Cannot set the AccessToken property while the connection is open.");
                if (value != null) CheckTokenAllowed(new SqlConnectionStringBuilder(_connectionString));
                _accessToken = value;
            }
        }

        static void CheckTokenAllowed(SqlConnectionStringBuilder b)
        {
            if (b.IntegratedSecurity || b.ShouldSerialize("User ID") || b.ShouldSerialize("Password"))
                throw new InvalidOperationException("Cannot set the AccessToken property if 'UserID', 'UID', 'Password', or 'PWD' has been specified in connection string.");
        }

        public override string Database => _database ?? new SqlConnectionStringBuilder(_connectionString).InitialCatalog;
        public override string DataSource => new SqlConnectionStringBuilder(_connectionString).DataSource;
        /// <summary>
        /// A fixed version whatever the catalog, unlike SqlClient, which reports the server's own.
        /// </summary>
        public override string ServerVersion => "12.00.5000";
        public override ConnectionState State => _inner?.State ?? ConnectionState.Closed;
        public override int ConnectionTimeout => new SqlConnectionStringBuilder(_connectionString).ConnectTimeout;

        public override void Open()
        {
            if (State == ConnectionState.Open) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            if (_connectionString.Length == 0) throw new InvalidOperationException("The ConnectionString property has not been initialized.");
            var b = new SqlConnectionStringBuilder(_connectionString);
            StandInServer.Authenticate(b, _accessToken);
            OpenCatalog(b, b.InitialCatalog);
            _wasOpened = true;
        }

        void OpenCatalog(SqlConnectionStringBuilder b, string catalog)
        {
            _inner?.Dispose();
            _inner = new SqliteConnection(StandInServer.SqliteConnectionString(b, catalog));
            _inner.Open();
            StandInServer.PrepareConnection(_inner);
            _database = string.IsNullOrEmpty(catalog) ? "master" : catalog;
        }

        /// <summary>
        /// This disposes the inner connection and opens another one for the new catalog, so any
        /// transaction begun on the old one is lost, unlike SqlClient, where the same session
        /// switches database.
        /// </summary>
        public override void ChangeDatabase(string databaseName)
        {
            if (State != ConnectionState.Open) throw new InvalidOperationException("Invalid operation. The connection is closed.");
            OpenCatalog(new SqlConnectionStringBuilder(_connectionString), databaseName);
        }

        public override void Close() { _inner?.Close(); _database = null; }

        /// <summary>
        /// This returns a SqliteTransaction, not a SqlTransaction as SqlClient does.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);

        /// <summary>A plain SQLite command on the catalog file (T-SQL is rewritten on the EF path only).</summary>
        protected override DbCommand CreateDbCommand() => Inner.CreateCommand();

        SqliteConnection Inner => _inner ?? throw new InvalidOperationException("Invalid operation. The connection is closed.");

        internal string RawConnectionString => _connectionString;

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _inner?.Dispose(); _inner = null; }
            base.Dispose(disposing);
        }
    }

    public class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        // keyword -> canonical keyword (synonyms as in SqlClient); ints and bools are typed
        static readonly Dictionary<string, string> Canon = new(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> Ints = new(StringComparer.OrdinalIgnoreCase) { "Connect Timeout", "Max Pool Size", "Min Pool Size", "Load Balance Timeout", "Packet Size", "Connect Retry Count", "Connect Retry Interval", "Command Timeout" };
        static readonly HashSet<string> Bools = new(StringComparer.OrdinalIgnoreCase) { "Integrated Security", "Persist Security Info", "Pooling", "Encrypt", "TrustServerCertificate", "MultipleActiveResultSets", "Enlist", "Replication", "User Instance", "Context Connection", "MultiSubnetFailover", "Asynchronous Processing", "TransparentNetworkIPResolution" };

        static SqlConnectionStringBuilder()
        {
            foreach (var line in ("Data Source|server|address|addr|network address;Initial Catalog|database;User ID|uid|user|user id;Password|pwd;" +
                "Integrated Security|trusted_connection;Persist Security Info|persistsecurityinfo;Connect Timeout|connection timeout|timeout|connecttimeout;" +
                "Max Pool Size;Min Pool Size;Pooling;Encrypt;TrustServerCertificate|trust server certificate;MultipleActiveResultSets|multiple active result sets;" +
                "Application Name|app;Workstation ID|wsid;Current Language|language;AttachDbFilename|extended properties|initial file name;Failover Partner;" +
                "Load Balance Timeout|connection lifetime;Packet Size;Enlist;Replication;Network Library|net|network;ApplicationIntent|application intent;" +
                "MultiSubnetFailover|multi subnet failover;Transaction Binding;Type System Version;User Instance;Context Connection;Asynchronous Processing|async;" +
                "Connect Retry Count|connectretrycount;Connect Retry Interval|connectretryinterval;Authentication;Column Encryption Setting;PoolBlockingPeriod;" +
                "TransparentNetworkIPResolution;Enclave Attestation Url;Attestation Protocol;Command Timeout;IP Address Preference|ipaddresspreference;" +
                "Host Name In Certificate|hostnameincertificate;Server Certificate|servercertificate;Server SPN|serverspn;Failover Partner SPN").Split(';'))
            {
                var names = line.Split('|');
                foreach (var n in names) Canon[n] = names[0];
            }
        }

        public SqlConnectionStringBuilder() { }
        public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString ?? "";

        static string Key(string keyword)
            => keyword != null && Canon.TryGetValue(keyword.Trim(), out var k) ? k : throw new ArgumentException($"Keyword not supported: '{keyword}'.");

        public override object this[string keyword]
        {
            get
            {
                var k = Key(keyword);
                var set = base.TryGetValue(k, out var v);
                return Ints.Contains(k) ? (set ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : k switch { "Connect Timeout" => 15, "Max Pool Size" => 100, "Packet Size" => 8000, "Connect Retry Count" => 1, "Connect Retry Interval" => 10, "Command Timeout" => 30, _ => 0 })
                     : Bools.Contains(k) ? (set ? ToBool(k, v) : k is "Pooling" or "Enlist" or "TransparentNetworkIPResolution")
                     : set ? v : "";
            }
            set
            {
                var k = Key(keyword);
                if (value == null) { base.Remove(k); return; }
                base[k] = Ints.Contains(k) ? Convert.ToInt32(value, CultureInfo.InvariantCulture)
                        : Bools.Contains(k) ? ToBool(k, value)
                        : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        static bool ToBool(string k, object value)
        {
            if (value is bool b) return b;
            switch (Convert.ToString(value, CultureInfo.InvariantCulture).Trim().ToLowerInvariant())
            {
                case "true": case "yes": return true;
                case "false": case "no": return false;
                case "sspi" when k == "Integrated Security": return true;
                case "strict" when k == "Encrypt": case "mandatory" when k == "Encrypt": return true;
                case "optional" when k == "Encrypt": return false;
                default: throw new ArgumentException($"Invalid value for key '{k}'.");
            }
        }

        public override bool ContainsKey(string keyword) => keyword != null && Canon.ContainsKey(keyword.Trim());
        public override bool Remove(string keyword) => ContainsKey(keyword) && (base.Remove(Key(keyword)) || true);
        public override bool ShouldSerialize(string keyword) => ContainsKey(keyword) && base.ShouldSerialize(Key(keyword));
        public override bool TryGetValue(string keyword, out object value)
        {
            value = ContainsKey(keyword) ? this[keyword] : null;
            return value != null;
        }

        T Get<T>(string k) => (T)this[k];
        public string DataSource { get => Get<string>("Data Source"); set => this["Data Source"] = value; }
        public string InitialCatalog { get => Get<string>("Initial Catalog"); set => this["Initial Catalog"] = value; }
        public string UserID { get => Get<string>("User ID"); set => this["User ID"] = value; }
        public string Password { get => Get<string>("Password"); set => this["Password"] = value; }
        public string ApplicationName { get => Get<string>("Application Name"); set => this["Application Name"] = value; }
        public bool IntegratedSecurity { get => Get<bool>("Integrated Security"); set => this["Integrated Security"] = value; }
        public bool PersistSecurityInfo { get => Get<bool>("Persist Security Info"); set => this["Persist Security Info"] = value; }
        public bool Pooling { get => Get<bool>("Pooling"); set => this["Pooling"] = value; }
        public bool Encrypt { get => Get<bool>("Encrypt"); set => this["Encrypt"] = value; }
        public bool TrustServerCertificate { get => Get<bool>("TrustServerCertificate"); set => this["TrustServerCertificate"] = value; }
        public bool MultipleActiveResultSets { get => Get<bool>("MultipleActiveResultSets"); set => this["MultipleActiveResultSets"] = value; }
        public int ConnectTimeout { get => Get<int>("Connect Timeout"); set => this["Connect Timeout"] = value; }
        public int MaxPoolSize { get => Get<int>("Max Pool Size"); set => this["Max Pool Size"] = value; }
        public int MinPoolSize { get => Get<int>("Min Pool Size"); set => this["Min Pool Size"] = value; }
    }

    /// <summary>The error SQL Server reports, with its number (18456 login failed, 15151 ALTER LOGIN refused, ...).</summary>
    public sealed class SqlException : DbException
    {
        /// <summary>
        /// Number, Class and State are held directly and there is no Errors collection, unlike
        /// SqlClient, where they come from the first SqlError in Errors.
        /// </summary>
        internal SqlException(int number, string message, byte @class = 14, byte state = 1) : base(message)
        {
            Number = number; Class = @class; State = state;
            HResult = unchecked((int)0x80131904);
        }
        public int Number { get; }
        public byte Class { get; }
        public byte State { get; }
        public override int ErrorCode => HResult;
    }
}

namespace Microsoft.Data.SqlClient
{
    // The same stand-in under the newer client's namespace, for files that import Microsoft.Data.SqlClient.
    public class SqlConnection : System.Data.SqlClient.SqlConnection
    {
        public SqlConnection() { }
        public SqlConnection(string connectionString) : base(connectionString) { }
    }

    /// <summary>
    /// The older builder's typing and defaults are inherited, so Encrypt is a bool defaulting to
    /// false, unlike Microsoft.Data.SqlClient, whose Encrypt is a SqlConnectionEncryptOption
    /// defaulting to Mandatory.
    /// </summary>
    public class SqlConnectionStringBuilder : System.Data.SqlClient.SqlConnectionStringBuilder
    {
        public SqlConnectionStringBuilder() { }
        public SqlConnectionStringBuilder(string connectionString) : base(connectionString) { }
    }
}
