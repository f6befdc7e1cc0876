/*
 * Builds exceptions of a type the caller picks, always through TypeFinder.CreateInstance. Argument
 * uses CreateAndFormat for all of its formatted failure messages. The overloads that take a
 * message first reject a null or empty one through Argument.CheckIfNullOrEmpty, which throws
 * ArgumentNullException instead of the requested exception.
 */
namespace RequestServer.AwsCommunication {
  using System;

  public static class ExceptionBuilder {

    /// <summary>
    /// Creates an instance of the specified exception type, providing the specified message.
    /// </summary>
    /// <typeparam name="T">The type of the exception to create.</typeparam>
    /// <param name="message">The message that describes the error.</param>
    /// <returns></returns>
    public static T Create<T>(string message)
      where T : Exception {
      Argument.CheckIfNullOrEmpty(message, "message");
      return TypeFinder.CreateInstance<T>(message);
    }

    /// <summary>
    /// Creates an instance of the specified exception type, using the specified parameters.
    /// </summary>
    /// <typeparam name="T">The type of the exception to create.</typeparam>
    /// <param name="parameters">The parameters to use to create the instance.</param>
    /// <returns></returns>
    public static T Create<T>(params object[] parameters)
      where T : Exception {
      // The message is not checked here; the parameters go to TypeFinder.CreateInstance exactly as
      // given.
      return TypeFinder.CreateInstance<T>(parameters);
    }

    /// <summary>
    /// Creates an instance of the specified exception type with a message formatted using the specified parameters.
    /// </summary>
    /// <typeparam name="T">The type of the exception to create.</typeparam>
    /// <param name="message">The format of the message that describes the error.</param>
    /// <param name="parameters">The values inserted sequentially into the message.</param>
    /// <returns>A new instance of the exception type</returns>
    public static T CreateAndFormat<T>(string message,
      params string[] parameters) where T : Exception {
      Argument.CheckIfNullOrEmpty(message, "message");
      // The parameters fill the placeholders in order: "'{0}' should be positive" with "count"
      // gives "'count' should be positive". A placeholder index beyond the parameters, or an
      // unpaired brace, makes string.Format throw FormatException.
      string outputMessage = string.Format(message, parameters);
      return TypeFinder.CreateInstance<T>(outputMessage);
    }
  }
}
