/*
 * Shared base for view models that raise INotifyPropertyChanged through a private event, which
 * subclasses fire by property name.
 */
using System.ComponentModel;
using System.Windows.Threading;

namespace FenreNex.Plugin
{
	public class NotifyPropertyChanged : INotifyPropertyChanged
	{
		private event PropertyChangedEventHandler _propertyChanged;


		protected void RaisePropertyChangedEvent(string propertyName)
		{
			if (_propertyChanged != null)
			{
				_propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged
		{
			// The public event forwards to the private field, so only this class and its
			// subclasses can raise it.
			add { _propertyChanged += value; }
			remove { _propertyChanged -= value; }
		}
	}
}
