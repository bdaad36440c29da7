using System;
using System.Collections;
using System.Data.Services.Client;
using System.Reflection;
using System.Threading;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Wraps a DataServiceCollection&lt;T&gt; whose T is known only at run time, loads every page
	/// of it, and raises LoadCompleted once at the end.
	/// </summary>
	internal class DataSourceCollection
	{
		dynamic _dataCollection;
		dynamic _query;
		Exception _exception = null;

		internal DataSourceCollection(object dataCollection, object query)
		{
			_dataCollection = dataCollection;
			_query = query;

			// (Horrible and complicated code warning!)
			// 
			// We can't use expected code here to subscribe to the LoadCompleted event because
			// the type of _dataCollection is known only at run time.  With traditional coding we need to
			// define the event handler method before or in the same scope as the event subscription, but,
			// because of the event handler signature (which includes arguments declared with non-public types
			// in Microsoft.Data.Services.Client), the method can't be declared with the expected argument types.
			// 
			// As a work-around, we use reflection to dynamically generate a delegate and method for the
			// event handler and subscribe using that instead.
 		EventInfo eiLoadCompleted = _dataCollection.GetType().GetEvent("LoadCompleted");
 		Type loadCompletedHandlerType = eiLoadCompleted.EventHandlerType;
 		MethodInfo miInternalLoadCompleted = this.GetType().GetMethod("InternalLoadCompleted", BindingFlags.NonPublic | BindingFlags.Instance);
 		Delegate dgtLoadCompleted = Delegate.CreateDelegate(loadCompletedHandlerType, this, miInternalLoadCompleted);
 		MethodInfo miAddLoadCompleted = eiLoadCompleted.GetAddMethod();

 		// Subscribes before Load is ever called, so no LoadCompleted from the first page can be
 		// missed.
 		miAddLoadCompleted.Invoke(_dataCollection, new Object[]{dgtLoadCompleted});
		}

		internal IList Rows
		{
   		get { return _dataCollection; }
		}

		internal void Load()
		{
			// Cleared on each Load so Error only reflects the latest run.
			_exception = null;

			// (More horrible/complicated code.)
			// 
			// Just like the Rows property, the parameter types of the LoadAsync call are opaque because
			// the actual types (with references that we can't resolve) are known only at run time.
			dynamic me = _dataCollection;
			me.LoadAsync(_query);
		}

    internal Exception Error
    {
    	get { return _exception; } 
    }

    EventHandler _loadCompleted;
    internal event EventHandler LoadCompleted
    {
    	add
    	{
				EventHandler ehOld, ehNew;
				// Lock-free add: retries until no other thread has changed the handler list
				// between the read and the swap.
				do
				{
					ehOld = _loadCompleted;
					ehNew = (EventHandler)Delegate.Combine(ehOld, value);
				} while (Interlocked.CompareExchange(ref _loadCompleted, ehNew, ehOld) != ehOld);
    	}
    	remove
    	{
 				EventHandler ehOld, ehNew;
 				do
 				{
 					ehOld = _loadCompleted;
 					ehNew = (EventHandler)Delegate.Remove(ehOld, value);
 				} while (Interlocked.CompareExchange(ref _loadCompleted, ehNew, ehOld) != ehOld);
    	}
    }

    /// <summary>
    /// When a continuation exists, the next page is requested and LoadCompleted is held back, so
    /// subscribers fire once after the last page or on the first error.
    /// </summary>
    private void InternalLoadCompleted(object sender, LoadCompletedEventArgs e)
    {
    	bool complete = true;

      if (e.Error != null)
      {
        _exception = e.Error;
      }
      else if (e.QueryOperationResponse.GetContinuation() != null)
      {
      	dynamic me = sender;
      	me.LoadNextPartialSetAsync();
    		complete = false;
      }

    	// An error also counts as complete; subscribers must check Error, since Rows may then hold
    	// only part of the pages.
    	if (complete && _loadCompleted != null)        
      	_loadCompleted(this, EventArgs.Empty);
    }
	}
}
