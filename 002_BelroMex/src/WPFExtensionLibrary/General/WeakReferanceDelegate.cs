/*
 * Keeps a list of subscribers held only weakly, so subscribing does not keep a subscriber's object
 * alive. Each entry stores the delegate's method and a weak reference to its target. Invoke calls
 * each method through reflection on a snapshot of the list, then drops entries whose target has
 * been collected. The list is guarded by a lock, while handlers run outside it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;


namespace WPFExtensionLibrary.General
{
  /// <summary>
  /// Usefull for events to reduce memory leaks
  /// </summary>
  public class WeakReferanceDelegate<TArgs>
  {

    private class CallbackInfo
    {
      private WeakReference mWeakReference = null;
      private MethodInfo mCallback = null;
      public CallbackInfo(Action<TArgs> action)
      {
        // Only the method is kept, not the delegate, so neither the delegate nor its target is
        // held strongly.
        mCallback = action.Method;
        if (action.Target != null)
          mWeakReference = new WeakReference(action.Target);
        else
          mWeakReference = null;
      }

      // a static method has no target to be collected
      public bool IsValid => mCallback != null && (mCallback.IsStatic || mWeakReference != null && mWeakReference.IsAlive);
      public void Invoke(TArgs args)
      {

        if (IsValid)
        {
          // The target is null for a static method.
          var target = mWeakReference?.Target;
          mCallback.Invoke(target, new object[] { args });
        }
      }
      /// <summary>
      /// Entries match when they share a method and currently point at the same target. Two entries
      /// whose targets were both collected also match.
      /// </summary>
      public bool IsTheSame(CallbackInfo other)
      {
        return mCallback == other.mCallback && mWeakReference?.Target == other.mWeakReference?.Target;
      }
    }

    private List<CallbackInfo> mCallbacks = new List<CallbackInfo>();

    public void Subscribe(Action<TArgs> action)
    {
      var slot = new CallbackInfo(action);
      if (slot.IsValid)
        lock (mCallbacks)
          mCallbacks.Add(slot);
    }

    /// <summary>
    /// Removes every matching entry, so a handler subscribed twice is removed entirely by one call.
    /// </summary>
    public void Unsubscribe(Action<TArgs> action)
    {
      var oldCallback = new CallbackInfo(action);
      CallbackInfo[] array = null;
      lock (mCallbacks)
        array = mCallbacks.ToArray();

      if (array != null)
        foreach (var item in array)
          if (item.IsTheSame(oldCallback))
            lock (mCallbacks)
              mCallbacks.Remove(item);
    }

    /// <summary>
    /// Works on a copy, so handlers may subscribe or unsubscribe while being invoked.
    /// </summary>
    public void Invoke(TArgs args)
    {
      CallbackInfo[] array = null;
      lock (mCallbacks)
        array = mCallbacks.ToArray();

      foreach (var item in array)
        item.Invoke(args);

      // Cleanup runs after all handlers. An entry whose target was collected is removed on the
      // first Invoke after collection.
      foreach (var item in array)
        if (!item.IsValid)
          lock (mCallbacks)
            mCallbacks.Remove(item);
    }
  }
}
