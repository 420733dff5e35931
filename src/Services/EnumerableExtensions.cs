namespace JALVOTRO.Blinker.PC.Services;

public static class EnumerableExtensions
{
    /// <summary>ThenBy when ascending, else ThenByDescending.</summary>
    public static IOrderedEnumerable<T> ThenByWithDirection<T, TKey>(this IOrderedEnumerable<T> source,
        Func<T, TKey> keySelector, bool ascending) =>
        ascending ? source.ThenBy(keySelector) : source.ThenByDescending(keySelector);
}
