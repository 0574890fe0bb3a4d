/*
 * Reads enum values as StringEnumConverter does. When that conversion throws
 * JsonSerializationException, it returns a fixed fallback member chosen by the target type's name,
 * so the whole deserialization does not fail. The V2 model properties opt in to this through
 * JsonConverter attributes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace HydraShared
{
    public class StringEnumFailureConverter : StringEnumConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
            catch (JsonSerializationException)
            {
                // Matching on FullName with IndexOf also covers nullable properties, because the
                // FullName of Nullable<T> embeds the full name of T. The first matching check
                // wins, so an unrecognised hostPoolType string yields Pooled.
                string enumclass = objectType.FullName;

                if (!string.IsNullOrEmpty(enumclass))
                {
                    if (enumclass.IndexOf("SessionHostLoadBalancingAlgorithm", StringComparison.CurrentCultureIgnoreCase) > -1)
                        return V2.SessionHostLoadBalancingAlgorithm.BreadthFirst;
                    if (enumclass.IndexOf("UpdateState", StringComparison.CurrentCultureIgnoreCase) > -1)
                        return V2.UpdateState.Failed;
                    if (enumclass.IndexOf("AppGroupResource", StringComparison.CurrentCultureIgnoreCase) > -1)
                        return V2.AppGroupResource.Desktop;
                    if (enumclass.IndexOf("PersonalDesktopAssignmentType", StringComparison.CurrentCultureIgnoreCase) > -1)
                        return V2.PersonalDesktopAssignmentType.Automatic;
                    if (enumclass.IndexOf("HostPoolType", StringComparison.CurrentCultureIgnoreCase) > -1)
                        return V2.HostPoolType.Pooled;
                    if (enumclass.IndexOf("SessionHostStatus", StringComparison.CurrentCultureIgnoreCase) > -1)
                        return V2.SessionHostStatus.NeedsAssistance;
                    if (enumclass.IndexOf("CommandLineSetting", StringComparison.CurrentCultureIgnoreCase) > -1)
                        return V2.CommandLineSetting.Allow;
                    if (enumclass.IndexOf("SessionState", StringComparison.CurrentCultureIgnoreCase) > -1)
                        return V2.SessionState.Unknown;
                }

                // Types with no entry above, such as ManagementType, get a boxed integer zero
                // rather than a named member.
                return 0;
            }
        }
    }
}
