/*
 * Kinds of system state entries, numbered from zero to six.
 */
namespace HydraShared.Entities;

public enum SystemStateType
{
    License = 0,
    Eula = 1,
    ExtendedVersion = 2,
    WebsocketKey = 3,
    Unlimited = 4,
    GlobalConfig = 5,
    FeatureExtension = 6
}
