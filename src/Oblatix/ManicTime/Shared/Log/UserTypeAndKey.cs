/*
 * Joins type and key with a colon: "A" and "b" give "A:b".
 */
namespace Oblatix.ManicTime.Shared.Log;

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => $"{userType}:{userKey}";
}
