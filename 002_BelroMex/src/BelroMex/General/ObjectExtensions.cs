using System.Linq;

namespace BelroMex.General
{
    public static class ObjectExtensions
    {
        public static bool In<T>(this T value, params T[] set)
        {
            return set.Contains(value);
        }
    }
}
