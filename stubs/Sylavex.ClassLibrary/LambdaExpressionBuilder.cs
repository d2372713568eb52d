// Stand-in for the maker's helper library (Sylavex.ClassLibrary): the text filter of the lists.
using System.Linq.Expressions;

namespace Sylavex.ClassLibrary;

public static class LambdaExpressionBuilder
{
    /// <summary>
    /// Rows any of whose named properties contains <paramref name="filter"/>; a Guid property matches when it equals
    /// the filter read as a Guid. Names the type does not have are skipped.
    /// </summary>
    public static Expression<Func<T, bool>> GetCommonFilterExpression<T>(string[] propertyNames, string filter)
    {
        var parameter = Expression.Parameter(typeof(T), "x");
        Expression body = null;
        var isGuid = Guid.TryParse(filter, out var guid);
        foreach (var name in propertyNames.Select(n => n.Trim()).Distinct())
        {
            var property = typeof(T).GetProperty(name);
            if (property == null) continue;
            var member = Expression.Property(parameter, property);
            Expression test = null;
            if (property.PropertyType == typeof(string))
            {
                test = Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null, typeof(string))),
                    Expression.Call(member, typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) })!,
                        Expression.Constant(filter)));
            }
            else if (property.PropertyType == typeof(Guid) || property.PropertyType == typeof(Guid?))
            {
                if (isGuid) test = Expression.Equal(member, Expression.Constant(guid, property.PropertyType));
            }
            else
            {
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                try
                {
                    var value = type.IsEnum ? Enum.Parse(type, filter) : Convert.ChangeType(filter, type);
                    test = Expression.Equal(member, Expression.Constant(value, property.PropertyType));
                }
                catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or OverflowException)
                {
                }
            }
            if (test != null) body = body == null ? test : Expression.OrElse(body, test);
        }
        return Expression.Lambda<Func<T, bool>>(body ?? Expression.Constant(false), parameter);
    }
}
