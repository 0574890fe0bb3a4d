/*
 * Entity Framework Core context for SQL Server that holds every table set of the application and
 * configures keys and indexes. InitializeAsync must run first: it stores the connection string and
 * logger that OnConfiguring and the save methods read, and it can apply pending migrations. When
 * configured, the context signs in either with a managed identity token or with the plain
 * connection string, and retries transient failures. The save methods turn exceptions into a false
 * result, except out-of-memory, which ends the process.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Data.SqlClient;
using Microsoft.Azure.Services.AppAuthentication;

namespace HydraShared.Entities
{
    public class RepositoryContext : DbContext
    {
        private ILogger _logger;
        /// <summary>
        /// Starts as "-" rather than null so the Contains check in OnConfiguring does not throw if
        /// configuration runs before InitializeAsync.
        /// </summary>
        private string? _connectionString = "-";
        public RepositoryContext(DbContextOptions<RepositoryContext> options) : base(options)
        {
        }

        public RepositoryContext()
        {
        }

        /// <summary>
        /// Entity Framework Core runs this once per context instance, on first use, so the
        /// connection string must already be set by then.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
           
            // Token sign-in is chosen only when Repository.UseMsi is set and the connection string
            // carries no ";User Id=" part, compared without regard to case.
            if (Repository.UseMsi && !_connectionString.Contains(";User Id=", StringComparison.CurrentCultureIgnoreCase))
            {                
                AzureServiceTokenProvider azureServiceTokenProvider = new();

                SqlConnection connection = new SqlConnection();
                connection.ConnectionString = _connectionString;

                // The token audience follows the server host. For example,
                // "tcp:x.database.usgovcloudapi.net,1433" selects the government endpoint. The
                // match needs ",1433" right after the host, and any other server falls back to the
                // public endpoint.
                string dbUrl = "https://database.windows.net/";

                if (connection.ConnectionString.IndexOf(".database.usgovcloudapi.net,1433", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    dbUrl = "https://database.usgovcloudapi.net/";
                }
                else if (connection.ConnectionString.IndexOf(".database.chinacloudapi.cn,1433", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    dbUrl = "https://database.chinacloudapi.cn/";
                }

                // OnConfiguring is synchronous, so the token call is blocked on with Result.
                connection.AccessToken = azureServiceTokenProvider.GetAccessTokenAsync(dbUrl).Result;

                // The connection object carrying the token is handed to the provider. Up to three
                // retries are made on transient SQL errors.
                options.UseSqlServer(connection, providerOptions => {
                    providerOptions.EnableRetryOnFailure(3);
                });
            }       
            else
            {
                // Here the connection string is used as it stands, with its own credentials, and
                // the same retry policy.
                options.UseSqlServer(_connectionString, providerOptions => {
                    providerOptions.EnableRetryOnFailure(3);
                });
            }
            
            
        }

        /// <summary>
        /// Awaits Repository.ValidateConnectionString first and then stores the connection string
        /// and logger for later calls. With migrate set, it applies pending migrations under a
        /// 3000-second command timeout.
        /// </summary>
        public async Task InitializeAsync(string connectionString, ILogger logger, bool migrate = false)
        {
            
            await Repository.ValidateConnectionString();

            // This assignment has to come before the first use of Database below, since that use
            // triggers OnConfiguring, which reads the field.
            _connectionString = connectionString;
            _logger = logger;
            
            if (migrate)
            {
                _logger.LogInformation("Database migration starts {noDBLog}", "");

                try
                {
                    this.Database.SetCommandTimeout(3000);
                    await this.Database.MigrateAsync();
                }
                catch (Exception e)
                {
                    // The failure is logged and rethrown, so start-up does not go on with an
                    // outdated or half-migrated schema.
                    _logger.LogCritical("Database migration failed {noDBLog} with the following error message: " + e.Message, "");
                    throw;
                }
                
                _logger.LogInformation("Database migration finish {noDBLog}", "");
            }
        }

       
        /// <summary>
        /// One table set per entity, and the names of these properties are the table names under
        /// the default conventions.
        /// </summary>
        public DbSet<HostPoolEntity> HostPools { get; set; }
        public DbSet<HostPoolStatisticEntity> HostPoolStatistics { get; set; }
        public DbSet<SessionHostEntity> SessionHosts { get; set; }
        public DbSet<UserSessionEntity> UserSessions { get; set; }
        public DbSet<Log> Logs { get; set; }
        public DbSet<Scene> Scenes { get; set; }
        public DbSet<Job> Jobs { get; set; }
        
        public DbSet<Entities.Action> Actions { get; set; }
        public DbSet<SystemState> SystemStates { get; set; }
        public DbSet<SystemNotification> SystemNotifications { get; set; }
        public DbSet<RoleBasedAccess> RoleBasedAccesses { get; set; }

        public DbSet<Script> Scripts { get; set; }
       
        public DbSet<ScriptCollection> ScriptCollections { get; set; }

        public DbSet<AzResourceAutomation> AzResourceAutomations { get; set; }


        /// <summary>
        /// Marks Guid keys as generated on add and declares the indexes. A composite index also
        /// serves lookups on its leading columns.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
           
            // Entity Framework fills a Guid key left at its default with a new value when the row
            // is added.
            modelBuilder.Entity<Log>().Property(p => p.Id).ValueGeneratedOnAdd();

            modelBuilder.Entity<Log>().HasIndex(p => new
            {
                p.Scene,
                p.CorrelationId,
                p.CorrelationParentId,
                p.Source
            }) ;

            modelBuilder.Entity<Log>().HasIndex(p => p.DateTimeUtc);
            modelBuilder.Entity<Log>().HasIndex(p => p.LogLevel);
            modelBuilder.Entity<Log>().HasIndex(p => p.Source);

            modelBuilder.Entity<RoleBasedAccess>().HasIndex(p => p.GroupId);

            modelBuilder.Entity<RoleBasedAccess>().HasIndex(p => new
            {
                p.GroupId,
                p.UpnOrGroupName
            });

            modelBuilder.Entity<Job>().HasIndex(p => new
            {
                p.Scene,
                p.CorrelationId
            });

            modelBuilder.Entity<Job>().HasIndex(p => new
            {
                p.StartTimeUtc,
                p.State
            });

            modelBuilder.Entity<Job>().HasIndex(p => new
            {
                p.NextRunUtc,
                p.State
            });

            modelBuilder.Entity<Job>().HasIndex(p => new
            {
                p.Target,
                p.Type
            });

            modelBuilder.Entity<Job>().HasIndex(p => p.StartTimeUtc);

            modelBuilder.Entity<AzResourceAutomation>().Property(p => p.Id).ValueGeneratedOnAdd();


            modelBuilder.Entity<AzResourceAutomation>().HasIndex(p => p.Scene);

            modelBuilder.Entity<AzResourceAutomation>().HasIndex(p => new
            {
                p.Scene,
                p.ResourceId,
                p.Type
            });

            modelBuilder.Entity<AzResourceAutomation>().HasIndex(p => new
            {
                p.Scene,
                p.ResourceId,
                p.Type,
                p.Enabled
            });

            modelBuilder.Entity<AzResourceAutomation>().HasIndex(p => new
            {
                p.Scene,
                p.ResourceId,
                p.Type,
                p.Enabled,
                p.LastRunOk
            });

            modelBuilder.Entity<AzResourceAutomation>().HasIndex(p => p.LastTimeSeenUtc);


            modelBuilder.Entity<Entities.Action>().Property(p => p.Id).ValueGeneratedOnAdd();

            modelBuilder.Entity<Entities.Action>().HasIndex(p => new
            {
                p.Scene
            });

            modelBuilder.Entity<Entities.Action>().HasIndex(p => new
            {
                p.State
            });

            modelBuilder.Entity<Entities.Action>().HasIndex(p => new
            {
                p.TargetId
            });


            modelBuilder.Entity<Entities.Action>().HasIndex(p => new
            {
                p.CreatedUtc,
                p.Scene,
                p.CreatedFrom,
                p.Type,

            });

            modelBuilder.Entity<HostPoolEntity>().Property(p => p.Id).ValueGeneratedOnAdd();

            modelBuilder.Entity<HostPoolEntity>().HasIndex(p => new
            {
                p.Scene,
                p.ResourceId
            });

            modelBuilder.Entity<HostPoolEntity>().HasIndex(p => p.ChangedUtc);

            modelBuilder.Entity<HostPoolEntity>().HasIndex(p => new
            {
                p.Scene,
                p.Id,
                p.Exist
            });

            modelBuilder.Entity<SystemNotification>().Property(p => p.Id).ValueGeneratedOnAdd();

            modelBuilder.Entity<SystemNotification>().HasIndex(p => new
            {
                p.Scene,
                p.Type
            });

            modelBuilder.Entity<SystemNotification>().HasIndex(p => p.ValidToUtc);

            modelBuilder.Entity<SessionHostEntity>().Property(p => p.Id).ValueGeneratedOnAdd();

            modelBuilder.Entity<SessionHostEntity>().HasIndex(p => new
            {
                p.Scene,
                p.ResourceId
            });

            modelBuilder.Entity<SessionHostEntity>().HasIndex(p => new
            {
                p.Scene,
                p.HostPoolId
            });

            modelBuilder.Entity<SessionHostEntity>().HasIndex(p => new
            {
                p.VmResourceId
            });

            modelBuilder.Entity<SessionHostEntity>().HasIndex(p => p.ChangedUtc);

            modelBuilder.Entity<SessionHostEntity>().HasIndex(p => p.AssignedUser);

            // The SQL Server index on Scene carries HostPoolId and ResourceId as included columns,
            // so queries by scene that need only these can be answered from the index.
            modelBuilder.Entity<SessionHostEntity>()
                .HasIndex(p => new
                {
                    p.Scene
                })
                .IncludeProperties(q => new
                {
                    q.HostPoolId,
                    q.ResourceId,

                });

            modelBuilder.Entity<UserSessionEntity>().Property(p => p.Id).ValueGeneratedOnAdd();

            modelBuilder.Entity<UserSessionEntity>().HasIndex(p => new
            {
                p.Scene,
                p.ResourceId
            });

            modelBuilder.Entity<UserSessionEntity>().HasIndex(p => new
            {
                p.Scene,
                p.HostPoolId
            });

            modelBuilder.Entity<UserSessionEntity>().HasIndex(p => new
            {
                p.Scene,
                p.HostPoolId,
                p.SessionHostResourceId
            });

            modelBuilder.Entity<UserSessionEntity>().HasIndex(p => new
            {
                p.Scene,
                p.Upn
            });

            modelBuilder.Entity<UserSessionEntity>().HasIndex(p => p.ChangedUtc);

            modelBuilder.Entity<HostPoolStatisticEntity>().Property(p => p.Id).ValueGeneratedOnAdd();

            // The primary key is made nonclustered, so the statistics table gets no clustered
            // index from its Guid key.
            modelBuilder.Entity<HostPoolStatisticEntity>().HasKey(p => p.Id)
                                                          .IsClustered(false);

            // Details is included in this index, so reading a pool's samples in tick order does
            // not go back to the table.
            modelBuilder.Entity<HostPoolStatisticEntity>()
                .HasIndex(p => new
                {
                    p.HostPoolId,
                    p.TicksUtc
                })
                .IncludeProperties(q => q.Details);

            modelBuilder.Entity<HostPoolStatisticEntity>()
                .HasIndex(p => p.TicksUtc)
                .IsClustered(false);

            modelBuilder.Entity<Script>().Property(p => p.Id).ValueGeneratedOnAdd();
            modelBuilder.Entity<ScriptCollection>().Property(p => p.Id).ValueGeneratedOnAdd();
            
        }


        /// <summary>
        /// Hides the base method with new, so a call through a DbContext-typed reference still
        /// reaches the base and throws. On success it returns true. On any exception it logs a
        /// warning and returns false, and the tracked changes stay pending because the base method
        /// accepts them only on success.
        /// </summary>
        public new bool SaveChanges()
        {
            try
            {                
                base.SaveChanges();
                return true;
            }
            catch (Exception e)
            {
                // _logger is set only by InitializeAsync, which therefore has to run before any
                // save.
                _logger.LogWarning(e, "A problem occurs while writing to the database {noDBLog}", "");
                return false;
            }
        }

        /// <summary>
        /// This overload takes no token, so a call with no arguments binds here, while a call that
        /// passes a CancellationToken reaches the base method and gets no exception handling.
        /// </summary>
        public async Task<bool> SaveChangesAsync()
        {
            try
            {
                await base.SaveChangesAsync();
                return true;
            }
            catch (Exception e)
            {
                // Out of memory is not turned into a false result: it is logged and the process
                // exits with code -17.
                if (e is OutOfMemoryException)
                {
                    _logger.LogError("A problem occurs while writing to the database {noDBLog}: Out of memory exception - Restarting Hydra Worker Engine");
                    Environment.Exit(-17);
                    throw e;
                }

                // Any other failure is logged as a warning and reported as false, as in
                // SaveChanges.
                _logger.LogWarning(e, "A problem occurs while writing to the database {noDBLog}");
                return false;
            }
        }
    }
}
