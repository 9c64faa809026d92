// Stand-in for the classic System.Linq.Dynamic package: the two members the app calls, handed on to System.Linq.Dynamic.Core.
using System.Linq.Dynamic.Core;

namespace System.Linq.Dynamic
{
    public static class DynamicQueryable
    {
        // The classic parser allowed ToString() on any value, as in "RoleID.ToString()".
        private static readonly ParsingConfig Config = new ParsingConfig { AllowEqualsAndToStringMethodsOnObject = true };

        public static IQueryable<T> Where<T>(this IQueryable<T> source, string predicate, params object[] values)
        {
            return DynamicQueryableExtensions.Where(source, Config, predicate, values);
        }

        public static IQueryable<T> OrderBy<T>(this IQueryable<T> source, string ordering)
        {
            return DynamicQueryableExtensions.OrderBy(source, Config, ordering);
        }
    }
}
