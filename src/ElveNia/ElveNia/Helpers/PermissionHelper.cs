/*
 * Requests several runtime permissions in one call and reports, in argument order, whether each
 * one was granted.
 */
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElveNia.Helpers
{
    static class PermissionHelper
    {
        public static async Task<List<bool>> GetPermission(params Permission[] permissions)
        {
            List<bool> results = new List<bool>();

            var result = await CrossPermissions.Current.RequestPermissionsAsync(permissions);

            int i = 0;
            foreach (var item in result)
            {
                // Looks up each status by the requested permission at index i, so the list follows
                // argument order; any status other than Granted becomes false.
                if (result[permissions[i]] == PermissionStatus.Granted)
                {
                    results.Add(true);
                }
                else
                {
                    results.Add(false);
                }
                i++;
            }

            return results;
        }
    }
}
