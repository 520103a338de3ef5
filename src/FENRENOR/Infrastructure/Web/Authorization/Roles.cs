/*
 * Names of the three built-in roles, with All listing them in one mutable list.
 */
using System.Collections.Generic;

namespace FENRENOR.Infrastructure.Web.Authorization;

public static class Roles
{
    public const string Owner = "Owner";
    public const string Api = "Api";
    public const string User = "User";

    public static List<string> All = new List<string>()
    {
        Owner, Api, User
    };
}
