using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace TorteVan.Common
{
    /// <summary>
    /// A sorted page of an Index list, bound from the query string (sortBy, inReverse, startIndex,
    /// pageSize).
    /// </summary>
    public class BaseViewModel<T>
    {
        public string SortBy { get; set; }
        public bool InReverse { get; set; }
        public int StartIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalRecords { get; set; }
        public List<T> List { get; set; } = new List<T>();

        /// <summary>
        /// Sorts by the model's mapping when SortBy names a mapped property, else by the entity
        /// property of that name, else by defaultSortBy; then pages and wraps each entity in T.
        /// </summary>
        public void SetList<TEntity>(IQueryable<TEntity> qry, string defaultSortBy)
        {
            TotalRecords = qry.Count();
            if (PageSize <= 0)
            {
                PageSize = 10;
            }
            if (StartIndex < 0 || StartIndex >= TotalRecords)
            {
                StartIndex = 0;
            }

            var sortKey = SortKey<TEntity>(SortBy);
            if (sortKey == null)
            {
                SortBy = defaultSortBy;
                sortKey = SortKey<TEntity>(defaultSortBy);
            }

            var ordered = qry.Provider.CreateQuery<TEntity>(Expression.Call(typeof(Queryable), InReverse ? "OrderByDescending" : "OrderBy",
                new[] { typeof(TEntity), sortKey.ReturnType }, qry.Expression, Expression.Quote(sortKey)));

            List = ordered.Skip(StartIndex).Take(PageSize).ToList()
                .Select(x => (T)Activator.CreateInstance(typeof(T), x)).ToList();
        }

        private static LambdaExpression SortKey<TEntity>(string name)
        {
            if (name.IsBlank())
            {
                return null;
            }
            if (Activator.CreateInstance<T>() is IModel<TEntity, T> model)
            {
                var mapping = model.mappings.FirstOrDefault(x => x.To.Name == name);
                if (mapping != null)
                {
                    return mapping.From;
                }
            }
            var property = typeof(TEntity).GetProperty(name);
            if (property == null)
            {
                return null;
            }
            var x0 = Expression.Parameter(typeof(TEntity), "x");
            return Expression.Lambda(Expression.Property(x0, property), x0);
        }
    }
}
