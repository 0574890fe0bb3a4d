/*
 * Access roles as numbers, declared from AdminFull at 1000 down to NoPermission at zero, with gaps
 * between values.
 */
namespace HydraShared.Entities;

public enum RoleBasedAccessRole
{
    AdminFull = 1000,
    HostPoolAdmin = 250,
    HostPoolResManager = 210,
    HostPoolUserManagerPlusRemove = 204,
    HostPoolUserManager = 200,
    UserAndProfileManager = 110,
    UserManagerProcesses = 105,
    UserManager = 100,
    Reader = 50,
    UserPlus = 30,
    User = 20,
    NoPermission = 0
}
