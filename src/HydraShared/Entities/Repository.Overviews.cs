/*
 * Reads host pools and script collections from the database for display. Each method opens its own
 * RepositoryContext, initializes it with the shared connection string and logger, and disposes it
 * on exit. The two host pool queries join enabled scenes to host pools that still exist and
 * changed within twice the configured window. They then build HostPoolOverview objects by
 * deserializing the stored JSON columns and splitting the resource id into subscription and
 * resource group. RegistrationInfo is cleared from each deserialized host pool before it is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HydraShared.Classes;
using static HydraShared.Tools;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace HydraShared.Entities
{
	//This class contains only query methods - no CRUD operations - they are in the Operations class
	//During any operation, we MAY visit the db
	//Only approved private fields will be visible to the GUI - see the JSON serialization for patterns
	public static partial class Repository
	{
		/// <summary>
		/// Returns an empty list when no row matches; Configuration is left unset here, unlike in
		/// GetSceneAsync.
		/// </summary>
		public static async Task<List<HostPoolOverview>> GetAllAsHostPoolOverviewsAsync()
		{
			var overviews = new List<HostPoolOverview>();
			await using var ctx = new RepositoryContext();
			await ctx.InitializeAsync(Repository._connectionString, _logger, false);
			// Freshness example: with ShowOnlyUpdatedInTheLastSeconds at 60, ChangedUtc plus 120
			// seconds must be later than now, so a pool changed 100 seconds ago is kept and one
			// changed 130 seconds ago is dropped.
			var rows = await ctx.Scenes.Where(scene => scene.Enabled)
				.Join(ctx.HostPools, scene => scene.Id, hostPool => hostPool.Scene, (scene, hostPool) => new {
					scene,
					hostPool
				})
				.Where(h=>h.hostPool.Exist && h.hostPool.ChangedUtc.AddSeconds(Config.ShowOnlyUpdatedInTheLastSeconds*2)>DateTime.UtcNow)
				.Select(h=>new{h.scene,h.hostPool}).ToListAsync();

			if (rows.Any())
			{
				foreach (var row in rows)
				{

					// Null JSON columns fall back to "{}", so the deserialized objects are empty
					// instances rather than null.
					var overview = new HostPoolOverview
					{
						Id = row.hostPool.Id,
						Scene = row.hostPool.Scene,
						ResourceId = row.hostPool.ResourceId,
						ChangedUtc = row.hostPool.ChangedUtc,
						HostPoolHistoryAndStatistic = JsonConvert.DeserializeObject<HostPoolHistoryList>(
							row.hostPool.LastStatistic ?? "{}"),
						SubscriptionId = Az.GetSubscriptionFromId(row.hostPool.ResourceId),
						ResourceGroupName = Az.GetResourceGroupFromId(row.hostPool.ResourceId),
						V2HostPool = JsonConvert.DeserializeObject<V2.HostPool>(row.hostPool.Resource ?? "{}"),
						SceneDisplayName = row.scene.DisplayName
					};
					// Clearing RegistrationInfo keeps it out of the overview handed back to
					// callers.
					if(overview?.V2HostPool?.Properties?.RegistrationInfo!=null) overview.V2HostPool.Properties.RegistrationInfo = null;

					overviews.Add(overview);



				}
			}

			return overviews;
		}

		/// <summary>
		/// Looks up one host pool by the host pool's own Id, not a scene Id, under the same
		/// filters; when nothing matches it returns a new empty HostPoolOverview rather than null.
		/// </summary>
		public static async Task<HostPoolOverview> GetSceneAsync(Guid id)
		{
			var result = new HostPoolOverview();
			await using var ctx = new RepositoryContext();
			await ctx.InitializeAsync(Repository._connectionString, _logger, false);
			var row = await ctx.Scenes.Where(scene => scene.Enabled)
				.Join(ctx.HostPools, scene => scene.Id, hostPool => hostPool.Scene, (scene, hostPool) => new {
					scene,
					hostPool
				})
				.Where(h => h.hostPool.Id == id && h.hostPool.Exist)
				.Where(h=>h.hostPool.ChangedUtc.AddSeconds(Config.ShowOnlyUpdatedInTheLastSeconds*2)>DateTime.UtcNow)
				.Select(h => new { h.scene, h.hostPool }).FirstOrDefaultAsync();

			if (row != null)
			{
				var overview = new HostPoolOverview
				{
					Id = row.hostPool.Id,
					Scene = row.hostPool.Scene,
					ResourceId = row.hostPool.ResourceId,
					Configuration = JsonConvert.DeserializeObject<HostPoolConfiguration>(
						row.hostPool.Configuration ?? "{}"),
					ChangedUtc = row.hostPool.ChangedUtc,
					HostPoolHistoryAndStatistic = JsonConvert.DeserializeObject<HostPoolHistoryList>(
						row.hostPool.LastStatistic ?? "{}"),
					SubscriptionId = Az.GetSubscriptionFromId(row.hostPool.ResourceId),
					ResourceGroupName = Az.GetResourceGroupFromId(row.hostPool.ResourceId),
					V2HostPool = JsonConvert.DeserializeObject<V2.HostPool>(row.hostPool.Resource ?? "{}"),
					SceneDisplayName = row.scene.DisplayName
				};
				if(overview?.V2HostPool?.Properties?.RegistrationInfo!=null) overview.V2HostPool.Properties.RegistrationInfo = null;

				result = overview;
			}

			return result;
		}

		/// <summary>
		/// Returns null after logging a warning when opening the context or running the query
		/// throws.
		/// </summary>
		public static async Task<List<ScriptCollection>?> GetScriptCollectionNoScripts()
		{
			//no encryption needed - no passwords here

			try
			{
				await using var ctx = new RepositoryContext();
				await ctx.InitializeAsync(Repository._connectionString, _logger, false);

				//queryable contains all the information you need - not neccessarily only the one column needed
				var scriptCollections = ctx.ScriptCollections;
				// Internal sorts descending, so true comes before false, then by Name; the
				// anonymous rows are serialized and deserialized into ScriptCollection, so only
				// these five fields are filled and the rest keep their defaults.
				var collections = await scriptCollections.AsNoTracking()
					.Select(p => new
					{
						p.Id, p.Scene, p.Internal, p.Description
						, p.Name
					})
					.OrderByDescending(n => n.Internal)
					.ThenBy(n=>n.Name)
					.ToListAsync();

				//No need to catch output if there is nothing from the query - will default to null
				return JsonConvert.DeserializeObject<List<ScriptCollection>>(JsonConvert.SerializeObject(collections));
			}
			catch (Exception err)
			{
				// The empty string fills the noDBLog placeholder in the message template.
				_logger.LogWarning(err, "Query was not successful and ended with an error {noDBLog}", "");
				return null;
			}
		}
	}
}
