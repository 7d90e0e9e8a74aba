/*
 * Base class for objects that tell bindings when a property changes; it raises PropertyChanged
 * with the calling member's name by default.
 */
using System.Linq.Expressions;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FormaRhinoCore
{
	public class NotifierBase : INotifyPropertyChanged
	{
		public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected bool SetNotify<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
		{
			// An equal value leaves storage untouched, raises no event and returns false, so
			// callers can skip follow-up work.
			if (Equals(storage, value))
			{
				return false;
			}

			storage = value;

			// Notify
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

			return true;
		}

		public event PropertyChangedEventHandler? PropertyChanged;
	}
}
