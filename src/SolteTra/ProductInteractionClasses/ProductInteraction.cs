/*
 * Holds the Azure Table row types for product data and an in-memory licence model. The three
 * TableEntity types map rows by PartitionKey and RowKey: two keep JSON text under the fixed
 * "HYDRA" partition, and one keeps a marketplace subscription under its product.
 * ProductInteractionHydra holds licence and trial end dates. Its methods compare these dates with
 * the current UTC time to choose between unlimited and community caps on tenants and session
 * hosts.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage;
using Azure.Core;

namespace SolteTra.ProductInteractionClasses
{
    public class ProductInteractionHydraEntity : TableEntity
    {
        /// <summary>
        /// The parameterless constructor lets the table SDK create an instance when it reads a row.
        /// </summary>
        public ProductInteractionHydraEntity() { }
        public ProductInteractionHydraEntity(string id)
        {
            // Every row of this type shares one partition and is found by the id used as RowKey.
            this.PartitionKey = "HYDRA";
            this.RowKey = id;
        }
        public DateTimeOffset FirstSeen { get; set; }
        public string HydraJson { get; set; }
    }

    public class ProductInteractionHydraConfig : TableEntity
    {
        public ProductInteractionHydraConfig() { }
        public ProductInteractionHydraConfig(string id)
        {
            this.PartitionKey = "HYDRA";
            this.RowKey = id;
        }
        public string ConfigurationJson { get; set; }
    }

    public class ProductInteractionMarketplaceSubscriptions : TableEntity
    {
        public ProductInteractionMarketplaceSubscriptions()
        {
        }
        public ProductInteractionMarketplaceSubscriptions(string product, Guid subscriptionId)
        {
            // The product is upper-cased for the key, so "abc" and "ABC" address the same
            // partition.
            this.PartitionKey = product.ToUpper();
            this.RowKey = subscriptionId.ToString().ToLower();
        }
        public string Id { get; set; }
        public bool IsActive { get; set; } = true;
        public string SubscriptionJson { get; set; }
        /// <summary>
        /// Both dates default to the start of 2000 UTC, so a new row covers a period that has
        /// already ended.
        /// </summary>
        public DateTimeOffset CurrentStartDate { get; set; } = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public DateTimeOffset CurrentEndDate { get; set; } = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public double UsageFactor { get; set; } = 1.0;
        public DateTimeOffset FirstSeen { get; set; } = DateTimeOffset.UtcNow;
        public double CurrentUsage { get; set; }
    }

    public class ProductInteractionHydra
    {
        public ProductInteractionHydra(string id) {
            Id = id;
        }

        public string Id { get; set; }
        public DateTime HeartBeatTime { get; set; } = DateTime.UtcNow;
        public bool IsLicensed { get; set; }
        public DateTime ValidTo { get; set; }
        public DateTime TrialTo { get; set; }
        public bool LegacyLicensing { get; set; }
        public string VendorCurrentId { get; set; }
        public string VendorOldId { get; set; }
        public string Notification { get; set; }
        public string Version { get; set; }
        public string MasterTenant { get; set; }
        public int CommunityTenantLimit { get; set; } = 1;
        public int CommunitySessionHostLimit { get; set; } = 5;
        public bool ExtendedVersion { get; set; } = true;
        public string Index { get; set; }

        public class UsageDetails
        {
            public string Id { get; set; }
            public int ConcurrentUser { get; set; }
            public string Product { get; set; }
            public DateTime DateTimeUtc { get; set; } = DateTime.UtcNow;
        }

        public ConfigDataClass ConfigData { get; set; }
        public int MaxTenants()
        {
            // Returns Int32.MaxValue while a licence or trial is valid. Otherwise it returns the
            // community limit, which is 1 unless it has been set.
            return IsLicensedOrTrialAndValid() ? Int32.MaxValue : CommunityTenantLimit;
        }
        public int MaxSessionHosts()
        {
            return IsLicensedOrTrialAndValid() ? Int32.MaxValue : CommunitySessionHostLimit;
        }
        public bool IsLicensedAndValid()
        {
            return IsLicensed && ValidTo > DateTime.UtcNow;
        }
        public bool IsLicensedOrTrialAndValid()
        {
            // A running trial counts even after the licence has expired: IsLicensed true, ValidTo
            // yesterday and TrialTo tomorrow gives true.
            return (IsLicensed && ValidTo > DateTime.UtcNow) || TrialTo > DateTime.UtcNow;
        }
        public bool IsTrialAndValid()
        {
            // A valid licence takes precedence, so this is true only while the trial runs and no
            // valid licence exists.
            return TrialTo > DateTime.UtcNow && !(IsLicensed && ValidTo > DateTime.UtcNow);
        }
        /// <summary>
        /// The values are distinct powers of two, so they can be combined bitwise. For example, 5
        /// means 1 + 4, scale-up together with the pooled schedule.
        /// </summary>
        public enum FeatureExtensionType
        {
            None = 0,
            AutoadaptFileSharesScaleUp = 1,
            AutoadaptFileSharesShrink = 2,
            UsAutoscalePooledScheduleCanCreateHosts = 4
        }

        public int FeatureExtension { get; set; }
        public string OverWriteCountryCode { get; set; }

        public class ConfigDataClass
        {
            public string AltAvdAgentDownloadUrl { get; set; }
            public string AltAvdBootloaderDownloadUrl { get; set; }
        }
    }
}
