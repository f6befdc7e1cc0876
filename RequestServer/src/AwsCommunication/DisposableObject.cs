/*
 * Gives subclasses one override point, Cleanup, which runs from Dispose or, failing that, from the
 * finalizer. Dispose holds m_Lock while it tests and sets m_Disposed, then suppresses finalization
 * so that Cleanup does not run a second time.
 */
using System;

namespace RequestServer.AwsCommunication {
  /// <summary>
  /// Base Disposable object provides default implementation of IDisposable <br />
  /// Child classes should override Cleanup
  /// </summary>
  [Serializable]
  public class DisposableObject : IDisposable {
    bool m_Disposed;
    readonly object m_Lock = new object();

    /// <summary>
    /// Default constructor
    /// </summary>
    public DisposableObject() {
    }

    /// <summary>
    /// Finalizer
    /// </summary>
    ~DisposableObject() {
      // Runs with no lock and no m_Disposed check, and is reached only while finalization has not
      // been suppressed by Dispose.
      Cleanup();
    }

    /// <summary>
    /// Determines if object has already been disposed
    /// </summary>
    protected virtual bool Disposed {
      get {
        lock (m_Lock) {
          return m_Disposed;
        }
      }
    }

    /// <summary>
    /// Disposes object if it's not already disposed
    /// </summary>
    /// <seealso cref="System.IDisposable"/>
    public virtual void Dispose() {
      lock (m_Lock) {
        if (!m_Disposed) {
          Cleanup();
          m_Disposed = true;
          GC.SuppressFinalize(this);
        }
      }
    }

    protected virtual void Cleanup() {
    }
  }
}
