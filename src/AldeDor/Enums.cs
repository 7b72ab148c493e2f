/*
 * Access rights, each a distinct power of two, so several can be combined into one value with
 * bitwise OR.
 */
using System.ComponentModel.DataAnnotations;

namespace AldeDor
{
    internal enum ACLS
    {
        Normal = 1,
        CanCancelContract = 2,
        CanUpdateContract = 4,
        UnlimitedAIUsage = 8,
        Administrator = 16,
    }
}
