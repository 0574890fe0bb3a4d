/*
 * An empty class in the Websockets namespace, carrying no members.
 */
namespace Websockets
{
    public class DeviceInformation
    {
    }
}
