// Stand-in of the Plugin.Permissions package: every permission asked for is granted.
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    /// <summary>
    /// Six members only. The package's enum also has others, such as Calendar, Contacts and Sms.
    /// </summary>
    public enum Permission
    {
        Unknown,
        Camera,
        Location,
        Microphone,
        Photos,
        Storage
    }

    public enum PermissionStatus
    {
        Denied,
        Disabled,
        Granted,
        Restricted,
        Unknown
    }

    public interface IPermissions
    {
        Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions);
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static IPermissions Current { get; } = new GrantingPermissions();
    }

    class GrantingPermissions : IPermissions
    {
        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var result = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in permissions ?? new Permission[0])
            {
                result[permission] = PermissionStatus.Granted;
            }
            return Task.FromResult(result);
        }
    }
}
