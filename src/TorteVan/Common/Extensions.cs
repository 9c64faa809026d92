/*
 * Moves values between view models and entities by reflection, and adds small helpers for strings,
 * enums, exceptions, sequences and contexts. GetEntity builds a new entity from a model by copying
 * same-named properties. SetEntity goes the other way and then applies the model's ObjMappings, so
 * a mapped value overwrites one copied by name.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using TorteVan.Common;

namespace TorteVan
{
    public static class Extensions
    {
        /// <summary>
        /// Copies the same-named properties whose types are assignable from source to target.
        /// </summary>
        private static void CopySameNamed(object source, object target)
        {
            // Reads public instance properties only. A shared name with an incompatible type, an
            // indexer or a read-only target is skipped; for example, int copies into int?, but
            // int? does not copy into int.
            foreach (var from in source.GetType().GetProperties())
            {
                var to = target.GetType().GetProperty(from.Name);
                if (from.CanRead && to != null && to.CanWrite && to.PropertyType.IsAssignableFrom(from.PropertyType) && from.GetIndexParameters().Length == 0)
                {
                    to.SetValue(target, from.GetValue(source));
                }
            }
        }

        public static TEntity GetEntity<TEntity, TModel>(this IModel<TEntity, TModel> model) where TEntity : new()
        {
            // Lets callers write model.GetEntity() with TEntity inferred from the model's IModel
            // interface.
            return GetEntity<TEntity>(model);
        }

        public static TEntity GetEntity<TEntity>(this object model) where TEntity : new()
        {
            var entity = new TEntity();
            CopySameNamed(model, entity);
            return entity;
        }

        /// <summary>
        /// Fills the model from the entity: same-named properties first, then the mappings.
        /// </summary>
        public static void SetEntity<TEntity, TModel>(this IModel<TEntity, TModel> model, TEntity entity)
        {
            CopySameNamed(entity, model);
            foreach (var mapping in model.mappings)
            {
                // Compiled is the From lambda, compiled once when the mapping was added.
                // DynamicInvoke calls it with the entity, so a mapping through a navigation, such
                // as x.Subject.Name, can trigger a lazy load.
                mapping.To.SetValue(model, mapping.Compiled.DynamicInvoke(entity));
            }
        }

        /// <summary>
        /// Copies the comma-separated properties from source to target; a name target lacks is skipped.
        /// </summary>
        public static void CopyContent<T>(this T source, T target, string properties)
        {
            foreach (var name in properties.Split(','))
            {
                var from = source.GetType().GetProperty(name.Trim());
                var to = target.GetType().GetProperty(name.Trim());
                if (from != null && to != null && to.CanWrite)
                {
                    to.SetValue(target, from.GetValue(source));
                }
            }
        }

        /// <summary>
        /// The [Description] of an enum value, else its name; nullText when there is no value.
        /// </summary>
        public static string ToEnumChar(this Enum value, string nullText = "")
        {
            if (value == null)
            {
                return nullText;
            }
            // Combined flag values, or numbers with no named member, have no matching field, so
            // GetField gives null and the plain ToString() text is returned.
            var field = value.GetType().GetField(value.ToString());
            var description = field?.GetCustomAttribute<DescriptionAttribute>();
            return description?.Description ?? value.ToString();
        }

        public static bool IsBlank(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static Exception GetInnerException(this Exception ex)
        {
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex;
        }

        public static T MinOrDefault<T>(this IEnumerable<T> source)
        {
            // An empty sequence gives default(T), such as 0 for int, instead of the exception Min
            // throws for an empty sequence of a non-nullable value type.
            return source.Any() ? source.Min() : default(T);
        }

        public static void Detach(this DbContext context, object entity)
        {
            context.Entry(entity).State = EntityState.Detached;
        }
    }
}

namespace SS.Utility
{
}
