/*
 * Static helpers that build objects by reflection. They can close a generic type over given
 * arguments, create instances from a Type or a type name, look up types by full name across loaded
 * assemblies, and deep-copy a value by serialising it. The name-based creators go through
 * FindTypeByName with raiseError set, so an unknown name throws instead of returning null. Every
 * creator ends in Activator.CreateInstance, which picks the constructor that matches the supplied
 * arguments.
 */
using System;

namespace RequestServer.AwsCommunication
{
  [System.Serializable]
  public static class TypeFinder
  {
    #region CreateGenericInstance(Type genericType, Type[] genericParameterTypes)
    /// <summary>
    /// Создаёт объект, определенного по параметрам, generic типа.
    /// </summary>
    /// <param name="genericType">generic-тип объекта <see cref="Type"/>, для создания</param>
    /// <param name="genericParameterTypes">Типы, определяющие конкретный generic-тип, для создаваемого объекта</param>
    /// <param name="parameters">Параметры, передаваемые конструктору создаваемого объекта</param>
    /// <returns></returns>
    /// <exception cref="Exception">В случае, если объект невозможно создать</exception>
    public static object CreateGenericInstance(Type genericType, Type[] genericParameterTypes, params object[] parameters)
    {
      Argument.CheckIfNull(genericType, "genericType");
      Argument.CheckIfNull(genericParameterTypes, "genericParameterTypes");

      // For example, typeof(List<>) with { typeof(int) } gives List<int>. MakeGenericType throws
      // if the argument count or constraints do not match.
      Type constructedType = genericType.MakeGenericType(genericParameterTypes);

      return Argument.IsNotNull(constructedType) ? CreateInstance(constructedType, parameters) : null;
    }
    #endregion

    #region CreateInstance(Type type, params object[] parameters)
    /// <summary>
    /// Создаёт экземпляр заданного типа.
    /// </summary>
    /// <param name="type">Тип, к экземпляру которого требуется привести объект</param>
    /// <param name="parameters">Параметры конструктора</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException">Если <paramref name="type"/> равен null</exception>
    public static object CreateInstance(Type type, params object[] parameters)
    {
      Argument.CheckIfNull(type, "type");

      Array.ForEach(
        type.GetConstructors(),
        info =>
        {
          Array.ForEach(info.GetParameters(), param => { });
        });

      // Activator chooses the public constructor whose parameters fit the given arguments and
      // throws if none fits.
      return Activator.CreateInstance(type, parameters);
    }

    /// <summary>
    /// Создаёт экземпляр заданного типа.
    /// </summary>
    /// <typeparam name="T">Тип, к экземпляру которого требуется привести объект</typeparam>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException">Если <paramref name="type"/> равен null</exception>
    public static T CreateInstance<T>()
    {
      // typeof(T) binds to the single-argument CreateInstance(Type) overload, which calls the
      // parameterless constructor.
      return (T)CreateInstance(typeof(T));
    }

    /// <summary>
    /// Создаёт экземпляр заданного типа.
    /// </summary>
    /// <typeparam name="T">Тип, к экземпляру которого требуется привести объект</typeparam>
    /// <param name="parameters">Параметры конструктора</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException">Если <paramref name="type"/> равен null</exception>
    public static T CreateInstance<T>(params object[] parameters)
    {
      return (T)CreateInstance(typeof(T), parameters);
    }
    #endregion

    #region CreateInstance(Type, params object[] parameters)
    /// <summary>
    /// Создаёт экземпляр заданного типа.
    /// </summary>
    /// <param name="type">Тип, к экземпляру которого требуется привести объект</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException">Если <paramref name="type"/> равен null</exception>
    public static object CreateInstance(Type type)
    {
      Argument.CheckIfNull(type, "type");

      // A null argument array makes Activator use the parameterless constructor.
      return Activator.CreateInstance(type, null);
    }

    /// <summary>
    /// Создаёт экземпляр заданного типа.
    /// </summary>
    /// <param name="typeName">Полное имя требуемого типа <see cref="Type.FullName"/></param>
    /// <param name="parameters">Параметры конструктора</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException">Если <paramref name="type"/> равен null</exception>
    public static object CreateInstance(string typeName, params object[] parameters)
    {
      Argument.CheckIfNullOrEmpty(typeName, "typeName");

      // raiseError is true, so a missing type throws here instead of yielding null.
      Type type = FindTypeByName(typeName, true);

      return Argument.IsNotNull(type) ? Activator.CreateInstance(type, parameters) : null;
    }

    /// <summary>
    /// Создаёт экземпляр заданного типа.
    /// </summary>
    /// <param name="typeName">Полное имя требуемого типа <see cref="Type.FullName"/></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException">Если <paramref name="type"/> равен null</exception>
    public static object CreateInstance(string typeName)
    {
      Argument.CheckIfNullOrEmpty(typeName, "typeName");

      Type type = FindTypeByName(typeName, true);

      return Argument.IsNotNull(type) ? Activator.CreateInstance(type, null) : null;
    }
    #endregion

    #region FindTypeByName(String)
    /// <summary>
    /// Ищет тип по его полному имени в исполняемой сборке <see cref="AppDomain.CurrentDomain"/>.
    /// </summary>
    /// <param name="name">Полное имя типа <see cref="Type.FullName"/>.</param>
    /// <returns></returns>
    public static Type FindTypeByName(string name)
    {
      Argument.CheckIfNullOrEmpty(name, "name");

      // Passes raiseError as false, so this overload returns null when no type is found.
      return FindTypeByName(name, false);
    }

    /// <summary>
    /// Ищет тип по его полному имени в исполняемой сборке <see cref="AppDomain.CurrentDomain"/>.
    /// </summary>
    /// <param name="name">Полное имя типа <see cref="Type.FullName"/>.</param>
    /// <param name="raiseError">Выбрасывать ли исключительную ситуацию, в случае, если тип не будет найден.</param>
    /// <returns></returns>
    public static Type FindTypeByName(string name, bool raiseError)
    {
      Argument.CheckIfNullOrEmpty(name, "name");

      Type result = null;

      if (Argument.IsNotNullOrEmpty(name))
      {
        // Looks the name up ignoring case and without throwing. This finds assembly-qualified
        // names and types in the calling assembly or mscorlib.
        result = Type.GetType(name, false, true);

        if (Argument.IsNull(result))
        {
          // Otherwise every assembly already loaded into the domain is searched in the order
          // returned, and the first match wins; assemblies that are not loaded yet are not
          // searched.
          foreach (var domainAssembly in AppDomain.CurrentDomain.GetAssemblies())
          {
            result = domainAssembly.GetType(name, false, true);

            if (Argument.IsNotNull(result))
              break;
          }
        }
      }

      if ((result == null) && raiseError)
      {
        throw ExceptionBuilder.CreateAndFormat<Exception>("Type '{0}' was not found.", name);
      }

      return result;
    }
    #endregion

    #region Clone<T>
    /// <summary>
    /// Клонирует объект.
    /// </summary>
    /// <typeparam name="T">Тип, который необходимо клонировать</typeparam>
    /// <param name="source">объект, который необходимо клонировать <see cref="T"/>.</param>
    /// <returns>Копию объекта, типа "<see cref="T"/>".</returns>
    /// <exception cref="ArgumentException">возникает, когда тип объекта не поддерживает сериализацию</exception>
    public static T Clone<T>(T source)
    {
      // The check uses the static type T, not the runtime type of source.
      if (!typeof(T).IsSerializable)
      {
        throw new ArgumentException("The type must be serializable.", "source");
      }

      // Only a null reference returns early. A value-type source is boxed here and never compares
      // equal, so it is always serialised.
      if (Object.ReferenceEquals(source, default(T)))
      {
        return default(T);
      }
      
      System.Runtime.Serialization.DataContractSerializer serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(T));
      using (System.IO.Stream stream = new System.IO.MemoryStream())
      {
        // WriteObject leaves the stream at its end, so it is rewound before ReadObject reads the
        // copy back.
        serializer.WriteObject(stream, source);

        stream.Seek(0, System.IO.SeekOrigin.Begin);

        return (T)serializer.ReadObject(stream);
      }
    }
    #endregion

  } //class TypeFinder

}
