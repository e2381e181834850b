/*
 * Reads the member name from a lambda body such as () => Name or x => x.Name, with warning 618
 * disabled so obsolete members raise no warnings in this file. A null expression gives null, and a
 * body that is not a member access throws InvalidCastException at the cast.
 */
#pragma warning disable 618

namespace System.Linq.Expressions
{
    using System.Reflection;

    public static class ExpressionExtensions
    {
        /// <summary>
        /// 此方法会产生装箱操作，对应和总装箱优化问题，请使用```TypeExtensions.GetPropertyName<T>```方法
        /// </summary>
        [Obsolete]
        public static string GetPropertyName<T>(this Expression<Func<T>> exp)
        {
            if (exp == null) return null;
            var me = (MemberExpression) exp.Body;
            return me.Member.Name;
        }

        [Obsolete]
        public static string GetPropertyName<TObject, TResult>(Expression<Func<TObject, TResult>> exp)
        {
            if (exp == null) return null;
            var me = (MemberExpression) exp.Body;
            return me.Member.Name;
        }

        /// <summary>
        /// 此方法会产生装箱操作，对应和总装箱优化问题，请使用```TypeExtensions.GetPropertyName<T>```方法
        /// </summary>
        [Obsolete]
        public static string GetPropertyName<TObject>(Expression<Func<TObject, object>> exp)
        {
            if (exp == null) return null;

            // A value-type member converted to object is wrapped in a Convert node, as in x =>
            // x.Count with an int Count, so the name is taken from the node's operand.
            if (exp.Body is UnaryExpression)
            {
                var e = (UnaryExpression) exp.Body;
                var op = (MemberExpression) e.Operand;

                return op.Member.Name;
            }
            else
            {
                var me = (MemberExpression) exp.Body;
                return me.Member.Name;
            }
        }
    }
}
