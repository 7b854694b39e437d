/*
 * Base for view models that raises PropertyChanged with the caller's member name, so a setter can
 * call OnPropertyChanged() with no arguments.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using ModbusTool.Properties;

namespace ModbusTool.ViewModels
{
	public class ViewModelBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
