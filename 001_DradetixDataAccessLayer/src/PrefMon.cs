/*
 * Keeps named timing counters that accumulate call count, total elapsed ticks and the last
 * duration. PrefMon hands out one counter per lower-cased name and creates it on first request;
 * Default is a shared instance. A counter is timed by calling Start then Stop, or by disposing the
 * hook from CreateHook at the end of a using block. PrefStats copies a counter's name, count,
 * total and average into a serializable snapshot.
 */
using System;
using System.Collections.Generic;

namespace Dradetix.DataAccessLayer
{
	public class PrefMon
	{
		private class Counter : IPerfCounter
		{
			private class UsingHook : IDisposable
			{
				private Counter mOwner = null;

				public UsingHook( Counter owner )
				{
					mOwner = owner;
					mOwner.Start();
				}
				#region IDisposable Members

				public void Dispose()
				{
					mOwner.Stop();
				}

				#endregion
			}
			private string mName;
			private long mCount = 0;
			private long mStartTicks = 0;
			private long mTotalTicks = 0;
			private long mLast = 0;

			public Counter( string name )
			{
				mName = name;
			}

			public void Start()
			{
				// mStartTicks of zero means no timing is running, so a Start during a running
				// timing is ignored and nested starts measure from the outermost one.
				if( mStartTicks == 0 )
					mStartTicks = DateTime.Now.Ticks;
			}

			public void Reset()
			{
				mCount = 0;
				mStartTicks = 0;
				mTotalTicks = 0;
			}

			public IPerfCounter Stop()
			{
				// The elapsed time is computed before the check but recorded only when a Start is
				// pending, so a Stop without a Start changes nothing.
				long time = DateTime.Now.Ticks - mStartTicks;
				if( mStartTicks != 0 )
				{
					mLast = time;
					mTotalTicks += time;
					mCount++;
					mStartTicks = 0;
				}
				return this;
			}

			public IDisposable CreateHook()
			{
				return new UsingHook( this );
			}

			public long Count
			{
				get{ return mCount; }
			}
			public string Name{ get{ return mName; } }
			public TimeSpan TotalTime{ get{ return new TimeSpan( mTotalTicks ); } }
			
			public TimeSpan Last{ get{ return new TimeSpan( mLast ); } }

			public TimeSpan AverageTime
			{
				get
				{ 
					if( mTotalTicks == 0 || mCount == 0 )
						return TimeSpan.Zero;
					// Integer division of ticks: 3 calls totalling 10 ticks average to 3 ticks.
					return new TimeSpan( mTotalTicks / mCount ); 
				}
			}	
			
			public override string ToString()
			{
				return string.Format( "{0}, Count={1:N0}, Total Time={2}, Average Time={3:N3} ms, Last={4:N0}ms", 
					mName, mCount, TotalTime, AverageTime.TotalMilliseconds, Last.TotalMilliseconds );
			}
		}

		public static readonly PrefMon Default = new PrefMon();

		private Dictionary<string, Counter> mLookup;

		public PrefMon()
		{
			mLookup = new Dictionary<string, Counter>();
		}

		public IPerfCounter this[ string name ]
		{
			get
			{
				// Names are lower-cased first, so "Query" and "query" return the same counter.
				name = name.ToLower();
				Counter cnt;
				// Find-or-create runs under a lock on this instance, so two threads asking for the
				// same new name get one shared counter.
				lock( this )
				{
					if( !mLookup.TryGetValue( name, out cnt ) )
					{
						cnt = new Counter( name );
						mLookup.Add( name, cnt );
					}
				}
				return cnt;
			}
		}

		public IPerfCounter[] GetAllCounters()
		{
			Counter[] results;
			lock( this )
			{
				// The copy is taken under the same lock, so a counter created at the same time
				// cannot change the dictionary mid-copy.
				results = new Counter[ mLookup.Count ];
				mLookup.Values.CopyTo( results, 0 );
			}
			return results;
		}
	}

	[Serializable]
	public class PrefStats
	{
		private string mName;
		private long mCount;
		private TimeSpan mTotalTime;
		private TimeSpan mAverageTime;

		public PrefStats( IPerfCounter counter )
		{
			mName = counter.Name;
			mCount = counter.Count;
			mTotalTime = counter.TotalTime;
			mAverageTime = counter.AverageTime;
		}

		/// <summary>
		/// Clears the snapshot's figures but keeps its name.
		/// </summary>
		public void Reset()
		{
			mCount = 0;
			mTotalTime = TimeSpan.Zero;
			mAverageTime = TimeSpan.Zero;
		}

		public string Name{ get{ return mName; } }
		public long Count{ get{ return mCount; } }
		public TimeSpan TotalTime{ get{ return mTotalTime; } }
		public TimeSpan AverageTime{ get{ return mAverageTime; } }
	}
}
