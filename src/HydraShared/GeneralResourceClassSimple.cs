/*
 * Carries an id and a name, both plain settable strings.
 */
namespace HydraShared
{
    public class GeneralResourceClassSimple
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
