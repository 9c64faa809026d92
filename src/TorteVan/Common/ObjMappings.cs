using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace TorteVan.Common
{
    /// <summary>
    /// One entity-to-model mapping: the entity expression that yields the value and the model
    /// property it fills.
    /// </summary>
    public class ObjMapping
    {
        public LambdaExpression From { get; set; }
        public PropertyInfo To { get; set; }
        public Delegate Compiled { get; set; }
    }

    /// <summary>
    /// The mappings of a view model for values whose entity member has another name or shape.
    /// </summary>
    public class ObjMappings<TEntity, TModel> : IEnumerable<ObjMapping>
    {
        private readonly List<ObjMapping> items = new List<ObjMapping>();

        public void Add<TProp>(Expression<Func<TEntity, TProp>> from, Expression<Func<TModel, TProp>> to)
        {
            var body = to.Body is UnaryExpression u ? u.Operand : to.Body;
            items.Add(new ObjMapping { From = from, To = (PropertyInfo)((MemberExpression)body).Member, Compiled = from.Compile() });
        }

        public IEnumerator<ObjMapping> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
