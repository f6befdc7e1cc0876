/*
 * Checks arguments and inspects types and data cells for the rest of the code. Each Check method
 * runs a boolean test from the same class, such as IsNull, HasItems, Implements, Inherits or
 * IsPositive. On failure it throws ArgumentException or ArgumentNullException, building formatted
 * messages through ExceptionBuilder.CreateAndFormat. The type tests compare types by FullName, an
 * open generic interface by its definition, and walk BaseType chains. GetRowValue reads a DataRow or
 * DataRowView cell as a typed value, giving default(T) for DBNull and converting string cells to
 * the target type. The class holds no state, so its methods can be called in any order.
 */
namespace RequestServer.AwsCommunication {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Data;
  using System.Globalization;
  using System.Linq;

  public static class Argument {
    #region Methods

    #region Public Methods

    /// <summary>
    /// Determines if passed condition is true and throws exception if it isn't
    /// </summary>
    /// <param name="condition"></param>
    /// <param name="errorMessage"></param>
    public static void Assert(bool condition, string errorMessage) {
      // The message is checked before the condition, so a null or empty errorMessage throws
      // ArgumentNullException even when the condition holds.
      CheckIfNullOrEmpty(errorMessage, "errorMessage");
      if (!condition) {
        throw new ArgumentException(errorMessage);
      }
    }

    /// <summary>
    /// Determines if given array has items and throws exception if it doesnt
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="variableName"></param>
    public static void CheckIfHasItems(Array obj,
      string variableName) {
      // A null array throws ArgumentNullException under the name "obj", and an empty one throws
      // ArgumentException naming variableName. The null check has to come first, because HasItems
      // alone treats both cases the same.
      if (variableName == null)
        throw new ArgumentNullException("variableName");
      CheckIfNull(obj, "obj");
      if (!HasItems(obj)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("Array '{0}' should have items", variableName);
      }
    }

    /// <summary>
    /// Determines if given collection has items and throws exception if it doesnt
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="variableName"></param>
    public static void CheckIfHasItems(ICollection obj,
      string variableName) {
      // Same order as the array overload: null throws ArgumentNullException for "obj", and a zero
      // Count throws ArgumentException naming variableName.
      if (variableName == null)
        throw new ArgumentNullException("variableName");
      CheckIfNull(obj, "obj");
      if (!HasItems(obj)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("Collection '{0}' should have items", variableName);
      }
    }

    /// <summary>
    /// Determines if given data table has rows and throws exception if it doesnt
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="variableName"></param>
    public static void CheckIfHasItems(DataTable obj,
      string variableName) {
      // Only the row count matters, so a table that has columns but no rows fails.
      if (variableName == null)
        throw new ArgumentNullException("variableName");
      CheckIfNull(obj, "obj");
      if (!HasItems(obj)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("Datatable '{0}' should have items", variableName);
      }
    }

    /// <summary>
    /// Check if passed type implements an interface and throws exception if it doesnt implements
    /// </summary>
    /// <param name="type"></param>
    /// <param name="interfaceType"></param>
    public static void CheckIfImplements(Type type,
      Type interfaceType) {
      CheckIfNull(interfaceType, "interfaceType");
      CheckIfNull(type, "type");
      // Implements matches a non-generic interface by FullName, so an interface with the same
      // name in another namespace does not pass.
      if (!Implements(type, interfaceType)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' should implements '{1}'", type.Name,
          interfaceType.Name);
      }
    }

    /// <summary>
    /// Check if passed object implements an interface and throws exception if it doesnt implements
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="interfaceType"></param>
    public static void CheckIfImplements(object obj,
      Type interfaceType) {
      CheckIfNull(interfaceType, "interfaceType");
      CheckIfNull(obj, "obj");
      // The runtime type is tested, so an object passed as a base class passes if its actual class
      // implements the interface.
      if (!Implements(obj.GetType(), interfaceType)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' should implements '{1}'", obj.GetType().Name,
          interfaceType.Name);
      }
    }

    /// <summary>
    /// Determines if given object inherits from given type and throws exception if it doesn't inherit
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="baseType"></param>
    /// <param name="variableName"></param>
    public static void CheckIfInherits(object obj,
      Type baseType,
      string variableName) {
      CheckIfNull(baseType, "baseType");
      CheckIfNull(obj, "obj");
      CheckIfNullOrEmpty(variableName, "variableName");
      // Inherits is also true when the runtime type is baseType itself, so an instance of baseType
      // passes. The message names variableName, not the runtime type.
      if (!Inherits(obj.GetType(), baseType)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' should inherit from type '{1}'", variableName, baseType.Name);
      }
    }

    /// <summary>
    /// Determines if given type inherits from given type and throws exception if it doesn't inherit
    /// </summary>
    /// <param name="type"></param>
    /// <param name="baseType"></param>
    public static void CheckIfInherits(Type type, Type baseType) {
      CheckIfNull(baseType, "baseType");
      CheckIfNull(type, "type");
      if (!Inherits(type, baseType)) {
        // Example: ArgumentNullException against Exception passes after stepping up the BaseType
        // chain. Only base classes are walked, so interfaces that type implements are never
        // matched.
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' should inherit from type '{1}'", type.Name, baseType.Name);
      }
    }

    /// <summary>
    /// Determines if given type is an interface and throws exception if it isnt
    /// </summary>
    /// <param name="interfaceType"></param>
    public static void CheckIfInterface(Type interfaceType) {
      CheckIfNull(interfaceType, "interfaceType");
      // A null type fails the null check first and raises ArgumentNullException, not the "should
      // be an interface" ArgumentException.
      if (!IsInterface(interfaceType)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' should be an interface", interfaceType.Name);
      }
    }

    /// <summary>
    /// Determines if given object is null and thros exception if it is
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="variableName"></param>
    public static void CheckIfNull(object obj,
      string variableName) {
      if (variableName == null)
        throw new ArgumentNullException("variableName");
      // Only a null reference fails; DBNull.Value and empty strings pass.
      if (IsNull(obj)) {
        throw new ArgumentNullException(variableName);
      }
    }

    /// <summary>
    /// Determines if given string is null or empty and throws exception if it is
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="variableName"></param>
    public static void CheckIfNullOrEmpty(string obj,
      string variableName) {
      if (variableName == null)
        throw new ArgumentNullException("variableName");
      if (IsNullOrEmpty(obj)) {
        // An empty string also raises ArgumentNullException, so callers cannot tell empty from
        // null by the exception type.
        throw new ArgumentNullException(variableName);
      }
    }

    /// <summary>
    /// Determines if given integer is positive and throws exception if it isnt
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="variableName"></param>
    public static void CheckIfPositive(int obj, string variableName) {
      Argument.CheckIfNullOrEmpty(variableName, "variableName");

      // Zero and negative values fail. With variableName "count", a value of 0 throws with the
      // message "'count' should be positive".
      if (!IsPositive(obj)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' should be positive", variableName);
      }
    }

    /// <summary>
    /// Determines if given double is positive and throws exception if it isnt
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="variableName"></param>
    public static void CheckIfPositive(double obj, string variableName) {
      Argument.CheckIfNullOrEmpty(variableName, "variableName");

      // NaN fails because every comparison with NaN is false; positive infinity passes.
      if (!IsPositive(obj)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' should be positive", variableName);
      }
    }

    /// <summary>
    /// Determines if given long is positive and throws exception if it isnt
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="variableName"></param>
    public static void CheckIfPositive(long obj, string variableName) {
      Argument.CheckIfNullOrEmpty(variableName, "variableName");

      // For long, only values from 1 up to long.MaxValue pass.
      if (!IsPositive(obj)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' should be positive", variableName);
      }
    }

    /// <summary>
    /// Determines if given integer is positive or equals to zero, and throws exception if it isnt
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="variableName"></param>
    public static void CheckIfPositiveOrNull(int obj, string variableName) {
      Argument.CheckIfNullOrEmpty(variableName, "variableName");

      // Zero passes here, unlike in CheckIfPositive; -1 throws.
      if (!IsPositiveOrNull(obj)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' should be positive or equals to zero", variableName);
      }
    }

    /// <summary>
    /// Determines if given double is positive or equals to zero, and throws exception if it isnt
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="variableName"></param>
    public static void CheckIfPositiveOrNull(double obj, string variableName) {
      Argument.CheckIfNullOrEmpty(variableName, "variableName");

      // NaN fails, and -0.0 passes because it compares equal to zero.
      if (!IsPositiveOrNull(obj)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' should be positive or equals to zero", variableName);
      }
    }

    /// <summary>
    /// Determines if given long is positive or equals to zero, and throws exception if it isnt
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="variableName"></param>
    public static void CheckIfPositiveOrNull(long obj, string variableName) {
      Argument.CheckIfNullOrEmpty(variableName, "variableName");

      if (!IsPositiveOrNull(obj)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' should be positive or equals to zero", variableName);
      }
    }

    /// <summary>
    /// Check if given object has given expected type and throws exception if it doesnt
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="expectedType"></param>
    /// <param name="variableName"></param>
    public static void CheckIfRightType(object obj,
      Type expectedType,
      string variableName) {
      // obj is checked first, then expectedType, then variableName, so when several arguments are
      // bad, the first one in that order is reported.
      CheckIfNull(obj, "obj");
      CheckIfNull(expectedType, "expectedType");
      CheckIfNullOrEmpty(variableName, "variableName");

      // IsType uses IsAssignableFrom, so derived classes, and implementers when expectedType is an
      // interface, pass as well as exact matches.
      if (!IsType(obj, expectedType)) {
        throw ExceptionBuilder.CreateAndFormat<ArgumentException>("'{0}' doesn't have the correct type. It should be of type '{1}'.", variableName, expectedType.Name);
      }
    }

    /// <summary>
    /// Determines if a given item exists in given array
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="item"></param>
    /// <param name="array"></param>
    /// <returns></returns>
    public static bool Contains<T>(T item,
      Array array) {
      // A null array gives false rather than an exception.
      if (IsNotNull(array)) {
        // Cast<T> throws InvalidCastException at the first element that is not a T, and that
        // exception leaves the method. Null elements are skipped, and equality uses the element's
        // Equals, so boxed numbers compare by value.
        foreach (var value in array.Cast<T>()) {
          if (IsNotNull(value) && value.Equals(item)) {
            return true;
          }
        }

        return false;
      } else {
        return false;
      }
    }

    /// <summary>
    /// Find the generic type argument for a given type and a given expected type
    /// </summary>
    /// <param name="type"></param>
    /// <param name="expectedType"></param>
    /// <returns></returns>
    public static Type FindGenericTypeArgument(Type type,
      Type expectedType) {
      CheckIfNull(type, "type");
      CheckIfNull(expectedType, "expectedType");

      // The recursion ends here with null when no generic argument anywhere along the base chain
      // fits.
      if (type == typeof(object)) {
        return null;
      }

      // At each level the arguments are tried in order and the first one that fits is returned.
      // Example: for Dictionary<string, int> with expectedType int, string fails Inherits, and int
      // matches itself by FullName, so int is returned.
      if (type.IsGenericType || type.IsGenericTypeDefinition) {
        var listTypes = GetGenericTypeArgument(type);
        if (listTypes.Count > 0) {
          foreach (var listType in listTypes) {
            // An interface expectedType is matched through Implements and a class through
            // Inherits. Inherits also accepts an argument that is expectedType itself.
            if (expectedType.IsInterface && Implements(listType, expectedType)) {
              return listType;
            }

            if (!expectedType.IsInterface && Inherits(listType, expectedType)) {
              return listType;
            }
          }
        }
      }

      // Moves one level up to the base class. A type whose chain has no object ancestor, such as
      // an interface, has a null BaseType and ends the search with null.
      if (type.BaseType == null) {
        return null;
      }
      return FindGenericTypeArgument(type.BaseType, expectedType);
    }

    /// <summary>
    /// Gets the generic type of an IList.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public static Type GetGenericListArgument(Type type) {
      // Only the type's own generic arguments are read, so a non-generic subclass of List<int>
      // gives null here.
      if (!type.IsGenericType) {
        return null;
      }

      Type t;
      var args = type.GetGenericArguments();
      // Exactly one argument is required: List<int> gives int, while Dictionary<string, int> has
      // two and gives null.
      if (args.Length == 1) {
        t = args[0];
      } else {
        t = null;
      }

      return t;
    }

    /// <summary>
    /// Gets the generic type of an IList. 
    /// </summary>
    /// <param name="list"></param>
    /// <returns></returns>
    public static Type GetGenericListArgument(IList list) {
      if (IsNull(list)) {
        return null;
      }

      // The runtime type is used, so an ArrayList gives null and a List<string> passed as IList
      // gives string.
      return GetGenericListArgument(list.GetType());
    }

    /// <summary>
    /// Gets all generic type arguments for a given type
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public static List<Type> GetGenericTypeArgument(Type type) {
      // Never returns null: null and non-generic types give an empty list. A generic type
      // definition such as List<> gives its open parameter.
      if (IsNull(type) || !type.IsGenericType) {
        return new List<Type>();
      }

      var list = new List<Type>();
      Array.ForEach(type.GetGenericArguments(), list.Add);
      return list;
    }

    /// <summary>
    /// Gets a typed value for the row value, checking for null values.
    /// Note:
    /// Works Assuming that if it is not of type string and is an object, it parses it to type T, else do a direct cast.
    /// If it is of type string and it is not an object, it parses it to type T, else a direct cast.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="row"></param>
    /// <param name="columnName"></param>
    /// <returns></returns>
    public static T GetRowValue<T>(DataRow row,
      string columnName) {
      CheckIfNull(row, "row");
      CheckIfNullOrEmpty(columnName, "columnName");

      // A column the table lacks gives default(T) instead of the indexer's exception. This check
      // is skipped when the row has no Table.
      if (IsNotNull(row.Table) &&
        !row.Table.Columns.Contains(columnName)) {
        return default(T);
      }

      // DBNull gives default(T): 0 for int, false for bool, and null for string and nullable
      // types.
      if (IsDBNull(row[columnName])) {
        return default(T);
      }

      var rowValue = default(T);
      // Ej: si el campo esta vacio no puede convertirlo a su tipo y aborta la ejecucion.
      if (Inherits(row[columnName], typeof(string)) &&
        typeof(T) != typeof(string)) {
        // bool, int and double are parsed from string cells using the current culture, so a value
        // such as "1.5" read as double depends on the decimal separator. Any other T, such as long,
        // decimal or int?, is converted to T, or to the type under a nullable T, with the
        // invariant culture.
        Object obj = null;
        if (typeof(T) == typeof(bool)) {
          obj = bool.Parse((string)row[columnName]);
        }

        if (typeof(T) == typeof(int)) {
          obj = int.Parse((string)row[columnName]);
        }

        if (typeof(T) == typeof(double)) {
          obj = double.Parse((string)row[columnName]);
        }

        if (obj == null) {
          obj = Convert.ChangeType(row[columnName], Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        rowValue = (T)obj;
      } else {
        // Non-string cells, and string cells read as string, are unboxed directly, so the stored
        // type must match exactly. For example, an Int32 cell read as long throws
        // InvalidCastException.
        rowValue = (T)row[columnName];
      }

      return rowValue;
    }

    /// <summary>
    /// Gets a typed value for the rowView value, checking for null values.
    /// Note:
    /// Works Assuming that if it is not of type string and is an object, it parses it to type T, else do a direct cast.
    /// If it is of type string and it is not an object, it parses it to type T, else a direct cast.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="row"></param>
    /// <param name="columnName"></param>
    /// <returns></returns>
    public static T GetRowValue<T>(DataRowView row,
      string columnName) {
      CheckIfNull(row, "row");
      CheckIfNullOrEmpty(columnName, "columnName");

      // Unlike the DataRow overload, there is no column-existence check, so an absent column is
      // left to the DataRowView indexer.
      if (IsDBNull(row[columnName])) {
        return default(T);
      }

      var rowValue = default(T);
      // Ej: si el campo esta vacio no puede convertirlo a su tipo y aborta la ejecucion.
      if (Inherits(row[columnName], typeof(string)) &&
        typeof(T) != typeof(string)) {
        // Parsing and converting follow the DataRow overload exactly: strings are parsed for bool,
        // int and double and converted for any other T.
        Object obj = null;
        if (typeof(T) == typeof(bool)) {
          obj = bool.Parse((string)row[columnName]);
        }

        if (typeof(T) == typeof(int)) {
          obj = int.Parse((string)row[columnName]);
        }

        if (typeof(T) == typeof(double)) {
          obj = double.Parse((string)row[columnName]);
        }

        if (obj == null) {
          obj = Convert.ChangeType(row[columnName], Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        rowValue = (T)obj;
      } else {
        rowValue = (T)row[columnName];
      }

      return rowValue;
    }

    /// <summary>
    /// Determines if given array has items
    /// </summary>
    /// <param name="array"></param>
    /// <returns></returns>
    public static bool HasItems(Array array) {
      // Null counts as having no items, so the HasItems overloads never throw.
      return IsNotNull(array) && array.Length > 0;
    }

    /// <summary>
    /// Determines if given collection has items
    /// </summary>
    /// <param name="collection"></param>
    /// <returns></returns>
    public static bool HasItems(ICollection collection) {
      return IsNotNull(collection) && collection.Count > 0;
    }

    /// <summary>
    /// Determines if given data table has rows
    /// </summary>
    /// <param name="table"></param>
    /// <returns></returns>
    public static bool HasItems(DataTable table) {
      return IsNotNull(table) && table.Rows.Count > 0;
    }

    /// <summary>
    /// Determines if given type implements an interface
    /// </summary>
    /// <param name="type"></param>
    /// <param name="interfaceType"></param>
    /// <returns></returns>
    public static bool Implements(Type type, Type interfaceType) {
      if (IsNull(type) || IsNull(interfaceType)) {
        return false;
      }

      // A generic interfaceType is compared by exact FullName with every interface of type, and an
      // open definition with each generic interface's definition. So both the closed
      // IEnumerable<int> and the open IEnumerable<> match List<int>.
      if (interfaceType.IsGenericType) {
        var interfaces = type.GetInterfaces();
        if (interfaces.Any(face => face.FullName == interfaceType.FullName || (interfaceType.IsGenericTypeDefinition && face.IsGenericType && face.GetGenericTypeDefinition() == interfaceType))) {
          return true;
        } else {
          return false;
        }
      } else {
        // Non-generic interfaces are compared by FullName too, so an interface with the same name
        // in another namespace does not match.
        if (type.GetInterfaces().Any(face => face.FullName == interfaceType.FullName)) {
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Determines if object implements an interface
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="interfaceType"></param>
    /// <returns></returns>
    public static bool Implements(object obj, Type interfaceType) {
      if (IsNull(obj) || IsNull(interfaceType)) {
        return false;
      }

      return Implements(obj.GetType(), interfaceType);
    }

    /// <summary>
    /// Determines if given type inherits from given base type
    /// </summary>
    /// <param name="type"></param>
    /// <param name="baseType"></param>
    /// <returns></returns>
    public static bool Inherits(Type type, Type baseType) {
      if (IsNull(type) || IsNull(baseType)) {
        return false;
      }

      // Each pass compares t and t's base with baseType by FullName, then steps to t.BaseType.
      // Example: ArgumentNullException against Exception becomes true when t reaches
      // SystemException, whose base is Exception.
      Type t = type;
      do {
        if (t != null && baseType != null) {
          // For an open generic baseType such as List<>, a substring match on FullName lets
          // List<int> and its subclasses match, because the open name is a prefix of the closed
          // one.
          if (baseType.IsGenericTypeDefinition && t.FullName != null && t.FullName.Contains(baseType.FullName)) {
            return true;
          }

          if (t.BaseType != null && (t.BaseType.FullName == baseType.FullName)) {
            return true;
          }

          // A type counts as inheriting from itself, so Inherits(typeof(string), typeof(string))
          // is true. GetRowValue relies on this to detect string cells.
          if (t.FullName == baseType.FullName) {
            return true;
          }

          t = t.BaseType;
        }
      } while (t != null);

      return false;
    }

    /// <summary>
    /// Determines if given object inherits from given base type
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="baseType"></param>
    /// <returns></returns>
    public static bool Inherits(object obj, Type baseType) {
      if (IsNull(obj) || IsNull(baseType)) {
        return false;
      }

      // The runtime type is used, and a null obj or null baseType gives false.
      return Inherits(obj.GetType(), baseType);
    }

    /// <summary>
    /// Determines if given string is a boolean
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static bool IsBoolean(string value) {
      if (IsNullOrEmpty(value)) {
        return false;
      }
      try {
        // "true" and "false" in any letter case parse and give true; Boolean.Parse throws on
        // text that is not a boolean, which gives false.
        Boolean.Parse(value);
        return true;
      } catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// Return true if a given string is convertible to a DateTime
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static bool IsDateTime(string value) {
      if (IsNullOrEmpty(value)) {
        return false;
      }
      try {
        DateTime dt;
        // Parsing uses the current culture, so the same text can pass on one machine and fail on
        // another.
        return (DateTime.TryParse(value, out dt));
      } catch {
        return false;
      }
    }

    /// <summary>
    /// Return true if a given string is convertible to a DateTime
    /// <param name="value"></param>
    /// <param name="format">Ej: "yyyyMMddHHmmss"</param>
    /// </summary>
    /// <returns></returns>
    public static bool IsDateTime(string value, string format) {
      if (IsNullOrEmpty(value)) {
        return false;
      }

      if (IsNullOrEmpty(format)) {
        // An empty format falls back to the culture-dependent overload.
        return IsDateTime(value);
      }

      try {
        DateTime dt;
        // A null provider means the current culture. The text must match format exactly; for
        // example, "yyyyMMddHHmmss" needs fourteen digits. AssumeUniversal treats a value with no
        // zone as UTC.
        return (DateTime.TryParseExact(value, format, null, DateTimeStyles.AssumeUniversal, out dt));
      } catch {
        return false;
      }
    }

    /// <summary>
    /// Determines if given object is DBNull
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsDBNull(object obj) {
      // Null is not DBNull, so IsDBNull(null) is false.
      if (IsNotNull(obj) && obj is DBNull) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Determines if given type is an interface
    /// </summary>
    /// <param name="interfaceType"></param>
    /// <returns></returns>
    public static bool IsInterface(Type interfaceType) {
      if (IsNull(interfaceType)) {
        return false;
      } else {
        return interfaceType.IsInterface;
      }
    }

    /// <summary>
    /// Determines if given object is not DBNull
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsNotDBNull(object obj) {
      // Null counts as not DBNull, so only DBNull.Value gives false.
      if (IsNotNull(obj) && obj is DBNull) {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Determines if given object is not null
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsNotNull(object obj) {
      return !IsNull(obj);
    }

    /// <summary>
    /// Determines if given string is not null or empty
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsNotNullOrEmpty(string obj) {
      return !IsNullOrEmpty(obj);
    }

    /// <summary>
    /// Determines if given object is null
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsNull(object obj) {
      if (obj == null) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Determines if given string is null or empty
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsNullOrEmpty(string obj) {
      if (String.IsNullOrEmpty(obj)) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Determines if given string is numeric
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsNumeric(string obj) {
      if (IsNullOrEmpty(obj)) {
        return false;
      }

      try {
        double number;
        // Double.TryParse uses the current culture and accepts signs, exponents such as "1e5" and
        // thousands separators, so numeric here means parsable as a double.
        return (Double.TryParse(obj, out number));
      } catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// Determines if given integer is positive
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsPositive(int obj) {
      return obj > 0;
    }

    /// <summary>
    /// Determines if given double is positive
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsPositive(double obj) {
      return obj > 0;
    }

    /// <summary>
    /// Determines if given long is positive
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsPositive(long obj) {
      return obj > 0;
    }

    /// <summary>
    /// Determines if given integer is positive or equal to zero
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsPositiveOrNull(int obj) {
      return obj >= 0;
    }

    /// <summary>
    /// Determines if given double is positive or equal to zero
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsPositiveOrNull(double obj) {
      return obj >= 0;
    }

    /// <summary>
    /// Determines if given long is positive or equal to zero
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public static bool IsPositiveOrNull(long obj) {
      return obj >= 0;
    }

    /// <summary>
    /// Determines if given object has given expected type
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="expectedType"></param>
    /// <returns></returns>
    public static bool IsType(object obj, Type expectedType) {
      if (IsNull(obj) || IsNull(expectedType)) {
        return false;
      }

      // True when the runtime type equals expectedType, derives from it or implements it; for
      // example, an ArgumentNullException is an Exception.
      return expectedType.IsAssignableFrom(obj.GetType());
    }

    /// <summary>
    /// Converts a given string to a given enum or returns default(T) if it isn't possible
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="enumValue"></param>
    /// <returns>returns a matching enum or default(T) if it not possible.</returns>
    public static T ToEnum<T>(string enumValue) {
      // Null or empty text throws ArgumentNullException here, outside the try, so it is never
      // turned into default(T).
      CheckIfNullOrEmpty(enumValue, "enumValue");

      try {
        // Ej: si el enum no tiene el enumvalue, crashea y aborta la ejecución
        return (T)Enum.Parse(typeof(T), enumValue);
      } catch (Exception) {
        // An unknown name, a non-enum T or any other parse failure gives default(T), the value 0,
        // whether or not 0 is a named member. Enum.Parse is case-sensitive here, so "red" does not
        // match a member named Red.
        return default(T);
      }
    }

    /// <summary>
    /// Converts a given integer to a given enum
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="enumValue"></param>
    /// <returns>returns the matching enum value.</returns>
    public static T ToEnum<T>(int enumValue) {
      // Enum.ToObject accepts any integer, so 99 gives a value of T even if no member has that
      // value. A T that is not an enum throws ArgumentException.
      return (T)Enum.ToObject(typeof(T), enumValue);
    }
    #endregion

    #endregion
  }
}
