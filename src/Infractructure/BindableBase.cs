using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace TormeRa.Infractructure
{
  /// <summary>
  /// Implementation of <see cref="INotifyPropertyChanged"/> to simplify models.
  /// </summary>
  public abstract class BindableBase : INotifyPropertyChanged
  {
    /// <summary>
    /// Multicast event for property change notifications.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };

    /// <summary>
    /// Checks if a property already matches a desired value.  Sets the property and
    /// notifies listeners only when necessary.
    /// </summary>
    /// <typeparam name="T">Type of the property.</typeparam>
    /// <param name="storage">Reference to a property with both getter and setter.</param>
    /// <param name="value">Desired value for the property.</param>
    /// <param name="propertyName">Name of the property used to notify listeners.  This
    /// value is optional and can be provided automatically when invoked from compilers that
    /// support CallerMemberName.</param>
    /// <returns>True if the value was changed, false if the existing value matched the
    /// desired value.</returns>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
    {
      bool changed = false;
      if (!Object.Equals(storage, value))
      {
        storage = value;
        this.NotifyPropertyChanged(propertyName);
        changed = true;
      }
      return changed;
    }

    /// <summary>
    /// Notifies listeners that a property value has changed.
    /// </summary>
    /// <param name="propertyName">Name of the property used to notify listeners.  This
    /// value is optional and can be provided automatically when invoked from compilers
    /// that support <see cref="CallerMemberNameAttribute"/>.</param>
    protected void NotifyPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Notifies listeners that a property value has changed.
    /// </summary>
    /// <typeparam name="T">Type of the property</typeparam>
    /// <param name="propertyExpression">Name of the property used to notify listeners.  This
    /// value is optional and can be provided automatically when invoked from compilers that support CallerMemberName.</param>
    protected void NotifyPropertyChanged<T>(Expression<Func<T>> propertyExpression)
    {
      var body = propertyExpression.Body as MemberExpression;
      if (body == null)
      {
        throw new ArgumentException("propertyExpression should represent access to a member");
      }

      var propertyName = body.Member.Name;

      NotifyPropertyChanged(propertyName);
    }
  }
}
