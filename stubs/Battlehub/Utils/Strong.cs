// Stands in for the Battlehub runtime editor: Battlehub.Utils.Strong, members taken from lambdas.
using System;
using System.Linq.Expressions;

namespace Battlehub.Utils
{
    public static class Strong
    {
        public static System.Reflection.PropertyInfo PropertyInfo<T, TValue>(Expression<Func<T, TValue>> expression)
        {
            System.Reflection.PropertyInfo property = MemberOf(expression.Body) as System.Reflection.PropertyInfo;
            if (property == null)
            {
                throw new ArgumentException("The expression is not a property: " + expression);
            }
            return property;
        }

        public static System.Reflection.MemberInfo MemberInfo<T, TValue>(Expression<Func<T, TValue>> expression)
        {
            System.Reflection.MemberInfo member = MemberOf(expression.Body);
            if (member == null)
            {
                throw new ArgumentException("The expression is not a field or property: " + expression);
            }
            return member;
        }

        public static System.Reflection.MethodInfo MethodInfo<T>(Expression<Action<T>> expression)
        {
            MethodCallExpression call = expression.Body as MethodCallExpression;
            if (call == null)
            {
                throw new ArgumentException("The expression is not a method call: " + expression);
            }
            return call.Method;
        }

        private static System.Reflection.MemberInfo MemberOf(Expression body)
        {
            UnaryExpression unary = body as UnaryExpression;
            if (unary != null && unary.NodeType == ExpressionType.Convert)
            {
                body = unary.Operand;
            }
            MemberExpression member = body as MemberExpression;
            return member != null ? member.Member : null;
        }
    }
}
