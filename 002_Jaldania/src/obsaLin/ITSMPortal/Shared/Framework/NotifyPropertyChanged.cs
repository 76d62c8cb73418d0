/*
 * NotifyPropertyChanged keeps property values in a dictionary keyed by the calling member's name,
 * and raises PropertyChanged only when a set actually changes the stored value. SmartCollection
 * extends ObservableCollection with bulk operations that write to Items directly and announce the
 * change once as a Reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace obsaLin.ITSMPortal.Shared.Framework
{
  public abstract class NotifyPropertyChanged : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;
    
    /// <summary>
    /// Keys are property names supplied through CallerMemberName.
    /// </summary>
    private readonly Dictionary<string, object> _propertyBackingDictionary = new Dictionary<string, object>();

    /// <summary>
    /// The first read stores the default, so later reads find it. A value stored under a different
    /// T makes the cast throw.
    /// </summary>
    protected T GetPropertyValue<T>([CallerMemberName] string propertyName = null, T defaulValue = default(T))
    {
      if (propertyName == null)
      {
        throw new ArgumentNullException("propertyName");
      }

      object value;
      if (_propertyBackingDictionary.TryGetValue(propertyName, out value))
      {
        return (T)value;
      }

      _propertyBackingDictionary[propertyName] = defaulValue;
      return (T)_propertyBackingDictionary[propertyName];
    }

    protected bool SetPropertyValue<T>(T newValue, [CallerMemberName] string propertyName = null)
    {
      if (propertyName == null)
      {
        throw new ArgumentNullException("propertyName");
      }

      // Setting an unset property to default(T) counts as no change: nothing is stored and no
      // event is raised.
      if (!EqualityComparer<T>.Default.Equals(GetPropertyValue(propertyName, default(T)), newValue))
      {
        _propertyBackingDictionary[propertyName] = newValue;
        OnPropertyChanged(propertyName);
        return true;
      }
      return false;
    }

    private void OnPropertyChanged(string propertyName)
    {
      // Copies the handler so that unsubscribing during the call cannot null it between the check
      // and the call.
      var changed = PropertyChanged;
      if (changed != null)
        changed(this, new PropertyChangedEventArgs(propertyName));
    }
  }

  public class SmartCollection<T> : ObservableCollection<T>
  {
    public SmartCollection()
      : base()
    {
    }

    public SmartCollection(IEnumerable<T> collection)
      : base(collection)
    {
    }

    public SmartCollection(List<T> list)
      : base(list)
    {
    }

    /// <summary>
    /// Adding through Items skips the per-item notifications of ObservableCollection. Count, Item[]
    /// and a single collection Reset are announced, once, after the loop.
    /// </summary>
    public void AddRange(IEnumerable<T> range)
    {
      // An empty range still raises all three notifications.
      foreach (var item in range)
      {
        Items.Add(item);
      }

      this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
      this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
      this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Contains uses default equality and scans the list for each item, so duplicates inside the
    /// range itself are also skipped. Notifications are raised even when nothing is added.
    /// </summary>
    public void AddRangeUniq(IEnumerable<T> range)
    {
      foreach (var item in range)
      {
        if (!Items.Contains(item))
        {
          Items.Add(item);
        }
      }

      this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
      this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
      this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Clear on Items is silent; the Reset raised by AddRange covers both the removal and the
    /// additions.
    /// </summary>
    public void Reset(IEnumerable<T> range)
    {
      this.Items.Clear();
      this.AddRange(range);
    }
  }
}
