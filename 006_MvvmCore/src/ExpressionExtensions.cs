/*
 * Reads the name of the member a lambda expression accesses, so () => Title gives "Title". A null
 * expression gives null, and a body that is not a member access throws InvalidCastException on the
 * cast.
 */
using System;
using System.Linq.Expressions;

namespace Mvvm.Core
{
    public static class ExpressionExtensions
    {
        public static string GetPropertyName<T>(this Expression<Func<T>> exp)
        {
            if (exp == null)
                return null;

            return ((MemberExpression)exp.Body).Member.Name;
        }

        public static string GetPropertyName<TObject, TResult>(Expression<Func<TObject, TResult>> exp)
        {
            if (exp == null)
                return null;

            return ((MemberExpression)exp.Body).Member.Name;
        }

        public static string GetPropertyName<TObject>(Expression<Func<TObject, object>> exp)
        {
            if (exp == null)
                return null;

            // A value-type member returned as object is wrapped in a Convert node, so x => x.Count
            // arrives as a UnaryExpression whose operand holds the member access.
            return exp.Body is UnaryExpression
                ? ((MemberExpression)((UnaryExpression)exp.Body).Operand).Member.Name
                : ((MemberExpression)exp.Body).Member.Name;
        }
    }
}
