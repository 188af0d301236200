/*
 * Between is inclusive at both ends: 5.Between(1, 5) is true.
 */
namespace Oblatix.ManicTime.Shared.GenericExtensions;

public static class ComparableExtensions
{
    public static bool Between<T>(this T value, T min, T max) where T : IComparable<T> =>
        value.CompareTo(min) >= 0 && value.CompareTo(max) <= 0;
}
