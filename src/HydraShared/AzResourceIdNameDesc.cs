/*
 * A resource id and name pair, both plain settable strings.
 */
namespace HydraShared
{
    public class AzResourceIdNameDesc
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
