/*
 * Base class for the dispose pattern. Dispose and the finalizer both route to the overridable
 * Dispose(bool), and AssertDisposed lets subclasses reject use after disposal.
 */
using System.Globalization;

namespace OpenPop.Pop3
{
	public abstract class Disposable : System.IDisposable
	{
		#region Properties
		protected bool IsDisposed { get; private set; }
		#endregion Properties

		#region Finalizers
		~Disposable()
		{
			// Passes false because other managed objects may already be finalized, so overrides
			// should release only unmanaged resources in this case.
			Dispose(false);
		}
		#endregion Finalizers

		#region Public Methods
		public void Dispose()
		{
			if (!IsDisposed)
			{
				try
				{
					Dispose(true); //true: safe to free managed resources
				}
				finally
				{
					// Set in finally, so even if Dispose(true) throws, the object counts as
					// disposed, the finalizer is suppressed, and a second Dispose call does
					// nothing.
					IsDisposed = true;
					System.GC.SuppressFinalize(this);
				}
			}
		}
		#endregion Public Methods

		#region Protected Methods
		protected virtual void Dispose(bool disposing)
		{
		}

		/// <summary>
		/// Subclasses call this before any work; it throws ObjectDisposedException named after the
		/// runtime type.
		/// </summary>
		protected void AssertDisposed()
		{
			if (IsDisposed)
			{
				string name = GetType().FullName;

				throw new System.ObjectDisposedException(name, string.Format(CultureInfo.InvariantCulture, "Cannot access a disposed {0}.", name));
			}
		}
		#endregion Protected Methods
	}
}
