/*
 * Gets the names and ids of WinGet packages, keeping a one-day cache as JSON in the temp folder. A
 * cache that reads and parses and is under a day old is returned as is. Otherwise the source
 * archive is downloaded, extracted as a zip and its SQLite index queried. The temp files are then
 * removed and the new list is written back as the cache. Errors outside the inner catches are
 * logged and null is returned.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Winget;

using System;

// Client for WinGet CDN
// Source: https://cdn.winget.microsoft.com/cache/source.msix
public static class Winget
{

    public class WinGetAppType
    {
        /// <summary>
        /// Set when the object is built, so a fresh list is stamped with the time of the query; a
        /// cache file with this value overwrites it on load.
        /// </summary>
        public DateTime LastUpdate { get; set; } = DateTime.UtcNow;
        public List<App> Apps = new List<App>();

        public class App
        {
            public string? Name { get; set; }
            public string? Id { get; set; }
        }
    }

    public static async Task<List<WinGetAppType.App>> GetWinGetPackages()
    {
        try
        {
            // Load existing data
            string jsonDestPath = System.IO.Path.GetTempPath() + "\\msix-source.json";
            WinGetAppType? existingWinGetAppType = null;
            try
            {
                using (StreamReader sr = new StreamReader(jsonDestPath))
                {
                    string json = await sr.ReadToEndAsync();
                    // A missing file or bad JSON throws and is swallowed, which leaves this null
                    // and forces a fresh download.
                    existingWinGetAppType = JsonConvert.DeserializeObject<WinGetAppType>(json);
                }
            }
            catch
            {
                // Nothing found or invalid
            }

            // Check if the data is valid
            if (existingWinGetAppType != null && existingWinGetAppType.LastUpdate > DateTime.UtcNow.AddDays(-1))
            {
                // With the check above, a cache written 23 hours ago is used, while one written 25
                // hours ago is refreshed.
                Console.WriteLine("Using cached winget data");
                return existingWinGetAppType.Apps;
            }

            Console.WriteLine("Getting winget sources");

            // Get the latest sources
            string url = "https://cdn.winget.microsoft.com/cache/source.msix";
            WebClient webClient = new WebClient();
            webClient.Headers.Add("user-agent",
                "Mozilla/5.0 (Windows NT; Windows NT 10.0; en-US) WindowsPowerShell/5.1.22000.2003; Hydra for Azure Virtual Desktop");
            var zipTmpPath = System.IO.Path.GetTempPath() + "\\msix-source.zip";
            await webClient.DownloadFileTaskAsync(new Uri(url), zipTmpPath);

            Console.WriteLine("Extracting files");

            try
            {
                //We need to delete the directory in case it exists
                var tmpPath = System.IO.Path.GetTempPath() + "\\msix-source";
                // Extracting into a folder that still holds files from an earlier run would fail,
                // so it is cleared first; Delete throws when the folder is absent, hence the empty
                // catch.
                Directory.Delete(tmpPath, true);
            }
            catch
            {
                // We don't have the data we might get an exception
            }
            // Now extract the file, this can be used later for updating.
            System.IO.Compression.ZipFile.ExtractToDirectory(zipTmpPath, System.IO.Path.GetTempPath() + "\\msix-source");

            Console.WriteLine("Working with the SQLite DB");
            // Query the sources
            var connectionString = "Data Source='" + System.IO.Path.Combine(System.IO.Path.GetTempPath() + "\\msix-source", "Public", "index.db") + "';Version=3;";
            using var db = new SQLiteConnection
            {
                ConnectionString = connectionString
            };

            await db.OpenAsync();
            using SQLiteCommand sqlite_cmd = db.CreateCommand();
            var apps = new WinGetAppType();
            // Takes each distinct manifest name/id pair, looks the name rowid up in names and the
            // id rowid up in ids, and returns display name and package id sorted by name.
            sqlite_cmd.CommandText = "SELECT name,id from (SELECT * FROM 'names' inner join  (SELECT DISTINCT name as nameId,id as manifestId FROM manifest) A on A.nameId=names.rowid inner join ids on ids.rowid=A.manifestId) order by name";
            using DbDataReader sqlite_datareader = await sqlite_cmd.ExecuteReaderAsync();
            while (await sqlite_datareader.ReadAsync())
            {
                // GetString throws on a NULL column, which ends in the outer catch and a null
                // result.
                var app = new WinGetAppType.App
                {
                    Name = sqlite_datareader.GetString(0),
                    Id = sqlite_datareader.GetString(1)
                };

                apps.Apps.Add(app);
            }

            // Close the data base
            Console.WriteLine("Closing data base");
            // The steps down to the finalizer wait release every handle on index.db, so the folder
            // delete below can remove the file.
            await sqlite_datareader.CloseAsync();
            await sqlite_datareader.DisposeAsync();
            SQLiteConnection.ClearAllPools();
            await sqlite_cmd.ExecuteNonQueryAsync();
            sqlite_cmd.Cancel();
            await sqlite_cmd.DisposeAsync();
            await db.CloseAsync();
            await db.DisposeAsync();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Console.WriteLine("Delete old files");
            // All collected, delete 
            try
            {
                // A failure here is ignored; a leftover folder is cleared again before the next
                // extraction.
                Directory.Delete(System.IO.Path.GetTempPath() + "\\msix-source", true);
                File.Delete(System.IO.Path.GetTempPath() + "\\msix-source.zip");
            }
            catch
            {
                // all is fine, cleaning up
            }

            // Write back in case we have an update
            // Write to a temp and then move
            try
            {
                var json = JsonConvert.SerializeObject(apps);
                // Writing to a second file and then moving it means a failed write leaves the old
                // cache in place, not a half-written one.
                await File.WriteAllTextAsync(System.IO.Path.GetTempPath() + "\\msix-source.A.json", json);
                if (File.Exists(System.IO.Path.GetTempPath() + "\\msix-source.json"))
                {
                    File.Delete(System.IO.Path.GetTempPath() + "\\msix-source.json");
                }
                File.Move(System.IO.Path.GetTempPath() + "\\msix-source.A.json", System.IO.Path.GetTempPath() + "\\msix-source.json");
            }
            catch (Exception e)
            {
                // A failed cache write only loses the cache; the list is still returned.
                Console.WriteLine($"Error writing file: {e}");
            }


            return apps.Apps;
        }
        catch (Exception)
        {
            Console.WriteLine("Error while generating winget list");
        }

        // Only reached through the outer catch.
        return null;
    }
}
