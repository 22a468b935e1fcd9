/*
 * Base class for bindable objects. SetProperty compares values with object.Equals and raises
 * PropertyChanged only when the value changed. While notifications are suppressed, new values are
 * still stored but no events are raised, and nothing is replayed on resume.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace syrarix.Data;

public abstract class BindableBase : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	protected bool _suppressNotifications;

	protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
	{
		if (!Equals(field, value))
		{
			field = value;
			if (!_suppressNotifications)
				PropertyChanged?.Invoke(this, new(propertyName));
		}
	}

	public void InvokePropertyChange(string propertyName)
	{
		if (_suppressNotifications) return;
		PropertyChanged?.Invoke(this, new(propertyName));
	}

	public void SuppressNotifications() { _suppressNotifications = true; }

	public void ResumeNotifications() { _suppressNotifications = false; }
}
