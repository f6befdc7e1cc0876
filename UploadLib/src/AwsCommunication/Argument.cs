using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

namespace UploadLib.AwsCommunication
{
    /// <summary>
    /// Argument class provides basic check methods for class attributes.
    /// Argument class throws ArgumentExceptions and ArgumentNullExceptions.
    /// </summary>
    public static class Argument
    {
        #region public methods

        /// <summary>
        /// This method checks if the provided argument is true.
        /// It throws an ArgumentException if not.
        ///
        /// OK:     Argument.Assert(true,"something is wrong!")
        /// BAD:    Argument.Assert(false,"arginfo is wrong!")
        /// </summary>
        /// <param name="condition">condition</param>
        /// <param name="errorMessage">error message</param>
        public static void Assert(bool condition, string errorMessage)
        {
            CheckIfNullOrEmpty(errorMessage, "errorMessage");
            if (condition == false)
            {
                throw new ArgumentException(errorMessage);
            }
        }

        /// <summary>
        /// This method checks if the provided object is null.
        /// It throws an ArgumentNullException if so.
        /// </summary>
        /// <param name="obj">object which is instance of a Type</param>
        /// <param name="variableName">variable name</param>
        public static void CheckIfNull(object obj, string variableName)
        {
            if (variableName == null)
            {
                throw new ArgumentNullException("variableName");
            }
            if (IsNull(obj))
            {
                throw new ArgumentNullException(variableName);
            }
        }

        /// <summary>
        /// This method checks if the provided string is empty or has null value.
        /// It throws an ArgumentNullException if so.
        /// </summary>
        /// <param name="obj">object</param>
        /// <param name="variableName">variable name</param>
        public static void CheckIfNullOrEmpty(string obj, string variableName)
        {
            if (variableName == null)
            {
                throw new ArgumentNullException("variableName");
            }
            if (IsNullOrEmpty(obj))
            {
                throw new ArgumentNullException(variableName);
            }
        }

        /// <summary>
        /// This method checks if array contains the provided object.
        /// Returns true if array contains the provided object, false otherwise.
        /// </summary>
        /// <param name="item">item</param>
        /// <param name="array">array</param>
        /// <returns>returns true if array contains item</returns>
        public static bool Contains<T>(T item, Array array)
        {
            if (IsNotNull(array))
            {
                foreach (T temp in array)
                {
                    if (IsNotNull(temp) && temp.Equals(item))
                    {
                        return true;
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// This method finds generic argument of inherited or interfaced type, recursively.
        /// </summary>
        /// <param name="type">object type</param>
        /// <param name="expectedType">expected type of object</param>
        /// <returns>first type argument of generic type</returns>
        public static Type FindGenericTypeArgument(Type type, Type expectedType)
        {
            CheckIfNull(type, "type");
            CheckIfNull(expectedType, "expectedType");
            if (type == typeof(object))
            {
                return null;
            }
            if (type.IsGenericType == true ||
                type.IsGenericTypeDefinition == true)
            {
                List<Type> genericArgumentTypes = GetGenericTypeArgument(type);
                if (genericArgumentTypes.Count > 0)
                {
                    foreach (Type genericArgumentType in genericArgumentTypes)
                    {
                        if (expectedType.IsInterface == true &&
                            Implements(genericArgumentType, expectedType) == true)
                        {
                            return genericArgumentType;
                        }
                        else if (expectedType.IsInterface == false &&
                            Inherits(genericArgumentType, expectedType) == true)
                        {
                            return genericArgumentType;
                        }
                    }
                }
            }
            // An interface has no base type, and nothing further to search.
            return type.BaseType == null ? null : FindGenericTypeArgument(type.BaseType, expectedType);
        }

        /// <summary>
        /// This method finds generic argument of IList object.
        /// If IList object is not generic, it returns null.
        /// </summary>
        /// <param name="type">object type</param>
        /// <returns>generic argument type</returns>
        public static Type GetGenericListArgument(Type type)
        {
            if (type.IsGenericType == false)
            {
                return null;
            }
            Type temptype;
            Type[] argument = type.GetGenericArguments();
            if (argument.Length == 1)
            {
                temptype = argument[0];
            }
            else
            {
                temptype = null;
            }
            return temptype;
        }

        /// <summary>
        /// This method finds generic argument of IList object.
        /// If IList object is not generic, it returns null.
        /// </summary>
        /// <param name="list">list</param>
        /// <returns>generic argument type</returns>
        public static Type GetGenericListArgument(IList list)
        {
            if (IsNull(list))
            {
                return null;
            }
            return GetGenericListArgument(list.GetType());
        }

        /// <summary>
        /// This method gets type arguments from the given type recursively.
        /// </summary>
        /// <param name="type">type</param>
        /// <returns>list of type arguments</returns>
        public static List<Type> GetGenericTypeArgument(Type type)
        {
            List<Type> result = new List<Type>();
            if (IsNull(type) ||
                type.IsGenericType == false)
            {
                return result;
            }
            Array.ForEach(type.GetGenericArguments(), new Action<Type>(result.Add));
            return result;
        }

        /// <summary>
        /// This method gets value from DataRow.
        /// </summary>
        /// <typeparam name="T">return type</typeparam>
        /// <param name="row">row</param>
        /// <param name="columnName">column name</param>
        /// <returns>value</returns>
        public static T GetRowValue<T>(DataRow row, string columnName)
        {
            CheckIfNull(row, "row");
            CheckIfNullOrEmpty(columnName, "columnName");
            if (IsNotNull(row.Table) && row.Table.Columns.Contains(columnName) == false)
            {
                return default(T);
            }
            if (IsDBNull(row[columnName]))
            {
                return default(T);
            }
            T result = default(T);
            if (Inherits(row[columnName], typeof(string)) &&
                typeof(T) != typeof(string))
            {
                object temp = null;
                if (typeof(T) == typeof(bool))
                {
                    temp = bool.Parse((string)row[columnName]);
                }
                if (typeof(T) == typeof(int))
                {
                    temp = int.Parse((string)row[columnName]);
                }
                if (typeof(T) == typeof(double))
                {
                    temp = double.Parse((string)row[columnName]);
                }
                if (temp == null)
                {
                    temp = Convert.ChangeType(row[columnName], Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
                }
                result = (T)temp;
            }
            else
            {
                result = (T)row[columnName];
            }
            return result;
        }

        /// <summary>
        /// This method gets value from DataRowView.
        /// </summary>
        /// <typeparam name="T">return type</typeparam>
        /// <param name="row">row</param>
        /// <param name="columnName">column name</param>
        /// <returns>value</returns>
        public static T GetRowValue<T>(DataRowView row, string columnName)
        {
            CheckIfNull(row, "row");
            CheckIfNullOrEmpty(columnName, "columnName");
            if (IsDBNull(row[columnName]))
            {
                return default(T);
            }
            T result = default(T);
            if (Inherits(row[columnName], typeof(string)) &&
                typeof(T) != typeof(string))
            {
                object temp = null;
                if (typeof(T) == typeof(bool))
                {
                    temp = bool.Parse((string)row[columnName]);
                }
                if (typeof(T) == typeof(int))
                {
                    temp = int.Parse((string)row[columnName]);
                }
                if (typeof(T) == typeof(double))
                {
                    temp = double.Parse((string)row[columnName]);
                }
                if (temp == null)
                {
                    temp = Convert.ChangeType(row[columnName], Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
                }
                result = (T)temp;
            }
            else
            {
                result = (T)row[columnName];
            }
            return result;
        }

        /// <summary>
        /// This method checks if the provided array is not null, and if there are any items.
        /// </summary>
        /// <param name="array">array</param>
        /// <returns>true if array has any items, false otherwise</returns>
        public static bool HasItems(Array array)
        {
            return IsNotNull(array) && array.Length > 0;
        }

        /// <summary>
        /// This method checks if the provided list is not null, and if there are any items.
        /// </summary>
        /// <param name="collection">ICollection</param>
        /// <returns>true if contains any items, false otherwise</returns>
        public static bool HasItems(ICollection collection)
        {
            return IsNotNull(collection) && collection.Count > 0;
        }

        /// <summary>
        /// This method checks if the provided DataTable is not null, and if there are any rows.
        /// </summary>
        /// <param name="table">DataTable</param>
        /// <returns>true if contains any rows, false otherwise</returns>
        public static bool HasItems(DataTable table)
        {
            return IsNotNull(table) && table.Rows.Count > 0;
        }

        /// <summary>
        /// This is the user defined Implements validator.
        /// </summary>
        /// <param name="type">object type</param>
        /// <param name="interfaceType">interface type</param>
        /// <returns>true if type implements interfaceType, false otherwise</returns>
        public static bool Implements(Type type, Type interfaceType)
        {
            if (IsNull(type) || IsNull(interfaceType))
            {
                return false;
            }
            if (interfaceType.IsGenericType == true)
            {
                Type[] types = type.GetInterfaces();
                foreach (Type temptype in types)
                {
                    if (temptype.FullName == interfaceType.FullName ||
                        (interfaceType.IsGenericTypeDefinition && temptype.IsGenericType && temptype.GetGenericTypeDefinition() == interfaceType))
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                if (type.GetInterface(interfaceType.FullName) != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// This is the user defined Implements validator.
        /// </summary>
        /// <param name="obj">object</param>
        /// <param name="interfaceType">type</param>
        /// <returns>true if obj type implements interfaceType, false otherwise</returns>
        public static bool Implements(object obj, Type interfaceType)
        {
            if (IsNull(obj) || IsNull(interfaceType))
            {
                return false;
            }
            return Implements(obj.GetType(), interfaceType);
        }

        /// <summary>
        /// This is the user defined Inherits validator.
        /// </summary>
        /// <param name="type">object type</param>
        /// <param name="baseType">base type</param>
        /// <returns>true if object's type inherits baseType, false otherwise</returns>
        public static bool Inherits(Type type, Type baseType)
        {
            if (IsNull(type) || IsNull(baseType))
            {
                return false;
            }
            Type temp = type;
            do
            {
                if (temp != null &&
                    baseType != null)
                {
                    if (baseType.IsGenericTypeDefinition == true &&
                        IsNotNull(temp.FullName) &&
                        temp.FullName.Contains(baseType.FullName) == true)
                    {
                        return true;
                    }
                    else if (temp.BaseType != null &&
                        temp.BaseType.FullName == baseType.FullName)
                    {
                        return true;
                    }
                    else if (temp.FullName == baseType.FullName)
                    {
                        return true;
                    }
                    temp = temp.BaseType;
                }
            } while (temp != null);

            return false;
        }

        /// <summary>
        /// This is the user defined Inherits validator, that accepts generic types.
        /// </summary>
        /// <param name="obj">object</param>
        /// <param name="baseType">base type</param>
        /// <returns>true if objs type inherits baseType, false otherwise</returns>
        public static bool Inherits(object obj, Type baseType)
        {
            if (IsNull(obj) || IsNull(baseType))
            {
                return false;
            }
            return Inherits(obj.GetType(), baseType);
        }

        /// <summary>
        /// This method parses the given text as bool.
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>parsed value, false if value is not bool</returns>
        public static bool IsBoolean(string value)
        {
            if (IsNullOrEmpty(value))
            {
                return false;
            }
            try
            {
                return bool.Parse(value);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This method checks if the given text is DateTime.
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>true if value is DateTime, false otherwise</returns>
        public static bool IsDateTime(string value)
        {
            if (IsNullOrEmpty(value))
            {
                return false;
            }
            try
            {
                DateTime result;
                return DateTime.TryParse(value, out result);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This method checks if the given text is formatted DateTime.
        /// </summary>
        /// <param name="value">value</param>
        /// <param name="format">format</param>
        /// <returns>true if value is DateTime, false otherwise</returns>
        public static bool IsDateTime(string value, string format)
        {
            if (IsNullOrEmpty(value))
            {
                return false;
            }
            if (IsNullOrEmpty(format))
            {
                return IsDateTime(value);
            }
            try
            {
                DateTime result;
                return DateTime.TryParseExact(value, format, null, DateTimeStyles.AssumeUniversal, out result);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This method checks if the provided object is DBNull.
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if obj is DBNull, false otherwise</returns>
        public static bool IsDBNull(object obj)
        {
            if (IsNotNull(obj) && obj is DBNull)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This method checks if provided type is an interface.
        /// </summary>
        /// <param name="interfaceType">interface type</param>
        /// <returns>true if type is interface, false otherwise</returns>
        public static bool IsInterface(Type interfaceType)
        {
            if (IsNull(interfaceType))
            {
                return false;
            }
            return interfaceType.IsInterface;
        }

        /// <summary>
        /// This method checks if the provided object is not DBNull.
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if obj is not DBNull, false otherwise</returns>
        public static bool IsNotDBNull(object obj)
        {
            if (IsNotNull(obj) && obj is DBNull)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// This method checks if the provided object is not null.
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if object is not null, false otherwise</returns>
        public static bool IsNotNull(object obj)
        {
            return IsNull(obj) == false;
        }

        /// <summary>
        /// This method checks if the provided object is not null or empty.
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if object is not null or empty, false otherwise</returns>
        public static bool IsNotNullOrEmpty(string obj)
        {
            return IsNullOrEmpty(obj) == false;
        }

        /// <summary>
        /// This method checks if the provided object IsNull.
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if object is null, false otherwise</returns>
        public static bool IsNull(object obj)
        {
            if (obj == null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This method checks if the provided object IsNullOrEmpty.
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if object is null or empty, false otherwise</returns>
        public static bool IsNullOrEmpty(string obj)
        {
            if (String.IsNullOrEmpty(obj))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This method checks if text is numeric.
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if text is numeric, false otherwise</returns>
        public static bool IsNumeric(string obj)
        {
            if (IsNullOrEmpty(obj))
            {
                return false;
            }
            try
            {
                double result = 0.0d;
                return double.TryParse(obj, out result);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This method checks if the provided value is positive.
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if value is positive, false otherwise</returns>
        public static bool IsPositive(int obj)
        {
            return obj > 0;
        }

        /// <summary>
        /// This method checks if the provided value is positive.
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if value is positive, false otherwise</returns>
        public static bool IsPositive(double obj)
        {
            return obj > 0.0d;
        }

        /// <summary>
        /// This method checks if the provided value is positive.
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if value is positive, false otherwise</returns>
        public static bool IsPositive(long obj)
        {
            return obj > 0;
        }

        /// <summary>
        /// This method checks if the provided value is positive or 0 (null).
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if value is positive or null, false otherwise</returns>
        public static bool IsPositiveOrNull(int obj)
        {
            return obj >= 0;
        }

        /// <summary>
        /// This method checks if the provided value is positive or 0 (null).
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if value is positive or null, false otherwise</returns>
        public static bool IsPositiveOrNull(double obj)
        {
            return obj >= 0.0d;
        }

        /// <summary>
        /// This method checks if the provided value is positive or 0 (null).
        /// </summary>
        /// <param name="obj">object</param>
        /// <returns>true if value is positive or null, false otherwise</returns>
        public static bool IsPositiveOrNull(long obj)
        {
            return obj >= 0;
        }

        /// <summary>
        /// This method checks if object is assignable by the given type.
        /// </summary>
        /// <param name="obj">object</param>
        /// <param name="expectedType">expected type</param>
        /// <returns>true if object's type is assignable by the given type, false otherwise</returns>
        public static bool IsType(object obj, Type expectedType)
        {
            if (IsNull(obj) || IsNull(expectedType))
            {
                return false;
            }
            return expectedType.IsAssignableFrom(obj.GetType());
        }

        /// <summary>
        /// This method converts string to enum type.
        /// </summary>
        /// <typeparam name="T">return type</typeparam>
        /// <param name="enumValue">string</param>
        /// <returns>enumeration, otherwise default value for T</returns>
        public static T ToEnum<T>(string enumValue)
        {
            CheckIfNullOrEmpty(enumValue, "enumValue");
            try
            {
                return (T)Enum.Parse(typeof(T), enumValue);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// This method converts int to enum type.
        /// </summary>
        /// <typeparam name="T">return type</typeparam>
        /// <param name="enumValue">int</param>
        /// <returns>enumeration, otherwise default value for T</returns>
        public static T ToEnum<T>(int enumValue)
        {
            return (T)Enum.ToObject(typeof(T), enumValue);
        }
        #endregion
    }
}
