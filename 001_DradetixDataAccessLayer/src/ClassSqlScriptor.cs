/*
 * Generates a SQL Server script that drops and recreates the table for a type carrying
 * TableMapAttribute. ToSql takes the first entry of the attribute's TableNames and splits it at
 * the first dot into a database part and a table part. It then writes an optional block comment, a
 * use statement, a conditional drop and a create table statement. The column lines come lazily
 * from GetTableColumnDeclarations, one for each FieldMapAttribute on each instance field, and
 * ToSql joins them with commas.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using Dradetix.DataAccessLayer;

namespace Dradetix.DataAccessLayer
{
	public class ClassSqlScriptor
	{
		private static IEnumerable<string> GetTableColumnDeclarations(Type type)
		{
			foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				object[] attrs = field.GetCustomAttributes(typeof (FieldMapAttribute), false);
                // A field with several FieldMapAttributes yields one column for each of them, all
                // with the same SQL type.
                foreach (FieldMapAttribute attr in attrs)
                {
                    // Field types other than string, int, double and DateTime keep this empty
                    // type, so their line holds only the bracketed name and "null".
                    string varType = string.Empty;

                    if (field.FieldType == typeof(string))
                        varType = "varchar(255)";
                    else if (field.FieldType == typeof(int))
                        varType = "int";
                    else if (field.FieldType == typeof(double))
                        varType = "float";
                    else if (field.FieldType == typeof(DateTime))
                        varType = "datetime";

                    yield return string.Format("[{0}] {1} null", attr.FieldName, varType);
                }
			}
		}

		public static string ToSql(Type type, string comment)
		{
			StringWriter writer = new StringWriter();
			
			object[] attrs = type.GetCustomAttributes(typeof (TableMapAttribute), false);
			
			if (attrs.Length > 0)
			{
	
				TableMapAttribute tableAttribute = attrs[0] as TableMapAttribute;

				// A first table name with no dot leaves the writer empty, so the result is an
				// empty string and even the comment is not written.
				int index = tableAttribute.TableNames[0].IndexOf('.');
				if (index >= 0)
				{
					if (!String.IsNullOrEmpty(comment))
						writer.WriteLine("/* {0} */", comment);

					string databaseName = tableAttribute.TableNames[0].Substring(0, index);
					writer.WriteLine("use {0};", databaseName);

					// Example: "Sales.dbo.Orders" splits into database "Sales" and table
					// "dbo.Orders".
					string tableName = tableAttribute.TableNames[0].Substring(databaseName.Length + 1);
					// A doubled dot, as in "Sales..Orders", leaves ".Orders", and this strips it
					// to "Orders".
					if (tableName.StartsWith("."))
						tableName = tableName.Substring(1);

					writer.WriteLine("if object_id('{0}') is not null drop table {0};", tableName);

					writer.WriteLine("create table {0} (", tableName);
					
					bool first = true;
					foreach (string declaration in GetTableColumnDeclarations(type))
					{
						// The comma goes before every declaration except the first, so the last
						// column has no trailing comma before ");".
						if (!first)
							writer.WriteLine(",");
	
						writer.Write(declaration);
						first = false;
					}

					writer.WriteLine(");");
				}
			}

			return writer.ToString();
		}
	
	}
}
