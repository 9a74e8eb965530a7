using Melnotro.NetConfiguration.Classes;
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Data.Entity.ModelConfiguration;

namespace Melnotro.DxpAppServer.TasksService.Classes
{
	public static class Extensions
	{
		/// <summary>
		///  Сортировка по произвольному свойству
		/// </summary>
		/// <typeparam name="T">тип объекта Entity Framework</typeparam>
		/// <param name="source">Объект</param>
		/// <param name="property">сортируемое свойство</param>
		public static IOrderedQueryable<T> OrderBy<T>(this IQueryable<T> source, string property)
		{
			return ApplyOrder<T>(source, property, "OrderBy");
		}

		/// <summary>
		///  Сортировка по произвольному свойству
		/// </summary>
		/// <typeparam name="T">тип объекта Entity Framework</typeparam>
		/// <param name="source">Объект</param>
		/// <param name="property">сортируемое свойство</param>
		public static IOrderedQueryable<T> OrderByDescending<T>(this IQueryable<T> source, string property)
		{
			return ApplyOrder<T>(source, property, "OrderByDescending");
		}

		/// <summary>
		///  Сортировка по произвольному свойству
		/// </summary>
		/// <typeparam name="T">тип объекта Entity Framework</typeparam>
		/// <param name="source">Объект</param>
		/// <param name="property">сортируемое свойство</param>
		public static IOrderedQueryable<T> ThenBy<T>(this IOrderedQueryable<T> source, string property)
		{
			return ApplyOrder<T>(source, property, "ThenBy");
		}

		/// <summary>
		///  Сортировка по произвольному свойству
		/// </summary>
		/// <typeparam name="T">тип объекта Entity Framework</typeparam>
		/// <param name="source">Объект</param>
		/// <param name="property">сортируемое свойство</param>
		public static IOrderedQueryable<T> ThenByDescending<T>(this IOrderedQueryable<T> source, string property)
		{
			return ApplyOrder<T>(source, property, "ThenByDescending");
		}

		/// <summary>
		/// Расширение для маппинга таблиц
		/// </summary>
		/// <param name="tblName">имя таблицы</param>
		public static void MapTableExt<T>(this EntityTypeConfiguration<T> configuration, string tblName) where T : class
		{
			// The table mapping depends on the configured database type.
			var dbType = AppsServerConfigWrapper.Instance.DbType;

			// On Oracle the table is qualified with the schema of the database user, in upper
			// case. Other databases use the default schema.
			if (dbType == DatabaseType.ORACLE)
				configuration.ToTable(tblName, AppsServerConfigWrapper.Instance.DbUserName.ToUpper());
			else
				configuration.ToTable(tblName);
		}

		/// <summary>
		/// Получить описание для элемента перечисления
		/// </summary>
		/// <param name="value">элемент перечисления</param>
		/// <returns>описание (если есть), иначе - строковое представление элемента</returns>
		public static string GetEnumDescription(this Enum value)
		{
			// The enum value is found as a field by its name.
			var fi = value.GetType().GetField(value.ToString());
			var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

			// If a Description attribute is present, its text is returned; otherwise the member
			// name is returned.
			if (attributes.Length > 0)
			{
				return attributes[0].Description;
			}

			return value.ToString();
		}

		/// <summary>
		/// Реализация обобщённой сортировки на LINQ
		/// </summary>
		/// <typeparam name="T">обобщённый параметр</typeparam>
		/// <param name="source">коллекция</param>
		/// <param name="property">свойство коллекции</param>
		/// <param name="methodName">имя метода, в обопсе - OrderBy, OrderByDescending, ThenBy или ThenByDescending</param>
		private static IOrderedQueryable<T> ApplyOrder<T>(IQueryable<T> source, string property, string methodName)
		{
			// A dotted path is followed property by property. For example, "Customer.Name" becomes
			// x => x.Customer.Name.
			string[] props = property.Split('.');
			Type type = typeof(T);
			ParameterExpression arg = Expression.Parameter(type, "x");
			Expression expr = arg;
			foreach (string prop in props)
			{
				// use reflection (not ComponentModel) to mirror LINQ
				PropertyInfo pi = type.GetProperty(prop);
				expr = Expression.Property(expr, pi);
				// The type of each segment is where the next segment is looked up; after the loop
				// it is the key type.
				type = pi.PropertyType;
			}
			// The key selector type is Func<T, key>, for example Func<T, string> when the last
			// property is a string.
			Type delegateType = typeof(Func<,>).MakeGenericType(typeof(T), type);
			LambdaExpression lambda = Expression.Lambda(delegateType, expr, arg);

			// Only the overload that takes the source and a key selector has two parameters. The
			// overload that also takes an IComparer has three and is excluded, so Single finds
			// exactly one match.
			object result = typeof(Queryable).GetMethods().Single(
					method => method.Name == methodName
							&& method.IsGenericMethodDefinition
							&& method.GetGenericArguments().Length == 2
							&& method.GetParameters().Length == 2)
					.MakeGenericMethod(typeof(T), type)
					.Invoke(null, new object[] { source, lambda });
			// The method is called through reflection because the key type is only known at run
			// time.
			return (IOrderedQueryable<T>)result;
		}
	}
}
