using System;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// A set of counters used for internal profiling.
	/// </summary>
	public interface IPerfCounter
	{
		/// <summary>
		/// The name of this counter instance.
		/// </summary>
		string Name {get;}
		/// <summary>
		/// Indiates how many counter sessions have been completed.
		/// </summary>
		long Count {get;}
		/// <summary>
		/// The total amount of time all counter sessions have taken together.
		/// </summary>
		TimeSpan TotalTime {get;}
		/// <summary>
		/// The average amount of time each counter session has taken.
		/// </summary>
		TimeSpan AverageTime {get;}
		/// <summary>
		/// The amount of time the last counter session has taken.
		/// </summary>
		TimeSpan Last {get;}

		/// <summary>
		/// Starts a counter session.
		/// </summary>
		void Start ();
		/// <summary>
		/// Stops a counter session.
		/// </summary>
		/// <returns></returns>
		IPerfCounter Stop ();

		/// <summary>
		/// Creates an object that when disposed deactivates the counter automatically without the need for explicit Stop.
		/// </summary>
		/// <returns></returns>
		IDisposable CreateHook ();
		/// <summary>
		/// Sets all counter information to beginning state.
		/// </summary>
		void Reset ();

	}
}
