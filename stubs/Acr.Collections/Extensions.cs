// Stand-in for the Acr.Collections package, which NuGet does not serve: the IsEmpty() calls the
// app makes on strings and arrays.
namespace Acr.Collections
{
    public static class Extensions
    {
        public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsEmpty<T>(this T[] array) => array == null || array.Length == 0;
    }
}
