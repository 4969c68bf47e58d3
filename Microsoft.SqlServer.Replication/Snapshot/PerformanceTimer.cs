using System;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Globalization;

namespace Microsoft.SqlServer.Replication.Snapshot
{
	#region PerformanceTimer
	/// <summary>
	/// This class implements a stand alone performance timer that we want to 
	/// use within the context of Replication's Snapshot Agent.
	/// </summary>
	/// 
	/// <remarks>
	///	This object uses categories to define the context of the work being 
	/// performed within the server.  For instance, we can use a category
	/// consisting of { "Create View Article", "Published Table: MyArticle" } to 
	/// measure how long it takes to create the view that materialized filtered
	/// table  MyArticle's work.  In this case "Create View Article" would be
	///	what is called an "operation" within the context of another timer's
	/// category.  For instance, snapshot generation may call a timer with
	/// category context of { "Snapshot Generation", "Subscription X"} and 
	/// pass this timer to subsequent call to create the views it needs for
	/// generation.  
	/// </remarks>
	internal class PerformanceTimer
	{
        /// <summary>
        /// Lifecycle is NotStarted, then Started, then Stopped, and it only moves forward. Start
        /// and Stop throw on any other order, so a timer cannot be restarted or stopped twice.
        /// </summary>
        private enum State : byte
        {
            NotStarted = 0,
            Started = NotStarted + 1,
            Stopped = Started + 1
        }

		/// <summary>
		/// Rolled-up timers get this type when matching timers report different work unit types.
		/// Their summed units are then reset to 0.
		/// </summary>
		public const string cUndefinedWorkUnitType = "<undefined>";

		#region Declarations
		private string  m_WorkUnitType = null;
		private string[]m_Categories = null;
		private long    m_UnitsWorkDone = 0;
		private DateTime m_StartTime;
		private DateTime m_EndTime;
		private TimeSpan m_Duration;
		private State    m_CurrentState;
		#endregion

		#region Private Member variables

		/// <summary>
		/// Private - This class cannot be created via the default constructor.
		/// </summary>
		private PerformanceTimer()
		{
		}
		#endregion 

        #region Overloaded constructors
        /// <summary>
        /// All public constructors run through here. Both the category check and the optional Start
        /// must stay in this method.
        /// </summary>
        private void InitializePerformanceTimer(
            string[] categories, 
            bool startImmediately,
            string workUnitType)
        {
            // An empty array is rejected along with null, because a timer with no categories could
            // never be found by a category lookup.
            if (categories == null || categories.Length == 0)
                throw new ArgumentNullException("categories");

			m_WorkUnitType	 = workUnitType;		
			m_Categories	 = categories;
			m_UnitsWorkDone  = 0;
            m_CurrentState   = State.NotStarted;
            
            //
            // Start the timer immediately?
            //
            if (startImmediately)
                Start();
        }

        public PerformanceTimer(string[] categories)
        {
            InitializePerformanceTimer(categories, true, null);
        }

        public PerformanceTimer(string[] categories, bool startImmediately)
        {
            InitializePerformanceTimer(categories, startImmediately, null);
        }

        public PerformanceTimer(string[] categories, string workUnitType)
        {
            InitializePerformanceTimer(categories, true, workUnitType);
        }

        public PerformanceTimer(string[] categories, bool startImmediately, string workUnitType)
        {
            InitializePerformanceTimer(categories, startImmediately, workUnitType);
        }
        
        /// <summary>
        /// Used only for rolled-up results. The timer is created already Stopped, so Duration and
        /// UnitsWorkDone can be read at once, and Start or Stop on it will throw.
        /// </summary>
        private PerformanceTimer(string[] categories, string workUnitType, long unitsWorkDone, TimeSpan duration)
        {
            if (categories == null || categories.Length == 0)
                throw new ArgumentNullException("categories");

			m_WorkUnitType	 = workUnitType;		
			m_Categories	 = categories;
			m_UnitsWorkDone  = unitsWorkDone;
            m_CurrentState   = State.Stopped;
			m_Duration		 = duration;
        }

        #endregion

		#region Public Member Functions


		/// <summary>
		/// Factory Method - Creates a new instance of PerformanceTimer that 
		/// represents the rolled up performance timers with the specified category defined
		/// by 'categories'.  The new instance of PerformanceTimer is initialized 
		/// with values from the other timers having the specified category defined
		/// by 'categories'.
		/// </summary>
		/// <param name="categories"></param>		
		/// <param name="unitsWorkDone"></param>
		/// <param name="duration"></param>
		/// <param name="workUnitType"></param>
		/// <returns></returns>
		/// 
		/// <remarks>
		/// This method is providing access to a private constructor to the outside world.
		/// There is no multithreading concern currently since only one timer exists at a time.
		/// </remarks>
		internal static PerformanceTimer CreateRolledUpPerformanceTimer(
									    string[] categories,									
										string workUnitType,
										long unitsWorkDone,
										TimeSpan duration)
		{		
			// The categories array is stored as passed in, so the caller's array becomes the
			// rolled-up timer's categories.
			return new PerformanceTimer(categories, workUnitType, unitsWorkDone, duration);
		}

        /// <summary>
        /// Start - Starts the timer
        /// </summary>
        public void Start()
        {
            // Throws if the timer was created with startImmediately true and Start is called
            // again.
            if (m_CurrentState != State.NotStarted)
                throw new InvalidOperationException("Expecting PerformanceTimer.m_CurrentState == State.NotStarted");

            m_StartTime = DateTime.Now;
            m_CurrentState = State.Started;
        }

        /// <summary>
        /// A convenience delegate for outside callers that want to create
        /// a timer for some work and pass in the Start work item as the delegate to
        /// call when work begins.
        /// </summary>
        public Utilities.WorkItemDelegate StartDelegate
        {
            get 
            {
                // Each read creates a new delegate bound to this instance.
                return  new Utilities.WorkItemDelegate(Start);
            }
        }

        /// <summary>
        /// A convenience delegate for outside callers that want to create
        /// a timer for some work and pass in the Stop work item as the delegate to
        /// call when work is done.
        /// </summary>
        public Utilities.WorkItemDelegate StopDelegate
        {
            get
            {
                return new Utilities.WorkItemDelegate(this.Stop);
            }
        }

		/// <summary>
		/// Stop - Stops the timer with no concern about the number of units work
        /// done.
		/// </summary>
        public void Stop()
        {
            // With 0 units, ToString leaves out the units section and the work unit type.
            Stop(0);
        }

		/// <summary>
		/// Stop - Stops the timer
		/// </summary>
		/// <param name="unitsWorkDone">The units of work done</param>
        public void Stop(long unitsWorkDone)
        {
            // A timer that was never started, or is already stopped, throws here rather than
            // recording a meaningless duration.
            if (m_CurrentState != State.Started)
                throw new InvalidOperationException("Expecting PerformanceTimer.m_CurrentState == State.Started");

            // DateTime.Now is local wall-clock time. The duration can be skewed if the clock is
            // adjusted between Start and Stop.
            m_EndTime       = DateTime.Now;
            m_Duration      = m_EndTime - m_StartTime;
            m_UnitsWorkDone = unitsWorkDone;
            m_CurrentState  = State.Stopped;
        }
  
		/// <summary>
		/// Returns the categories that define the context of this timer
		/// </summary>
		public string[] Categories
		{
			get { return m_Categories; }
		}

		/// <summary>
		/// Indicates that this timer object belongs to the specified category.  
		/// </summary>
		/// <param name="category">The category of interest</param>
		public bool BelongsToSpecifiedCategory(string category)
		{
            foreach(string c in m_Categories)
            {
                // This is an ordinal, case-sensitive match, so "Table A" and "table a" are
                // different categories.
                if (c == category)
                {
                    return true;
                }
            }
            return false;
		}

		/// <summary>
		/// Indicates that this timer object belongs to all of the categories
		/// specified.  Used for direct match to CategoryContext
		/// </summary>
		/// <param name="categories">An array of categories that this timer
        /// is required to have.</param>
		public bool BelongsToAllSpecifiedCategories(string[] categories)
		{
            // An empty array matches every timer because the loop never runs.
            foreach (string c in categories)
            {
                if (!BelongsToSpecifiedCategory(c))
                {
                    return false;
                }
            }
            return true;
		}

		/// <summary>
		/// Returns the type of the unit of work tracked by this timer.
		/// </summary>
		public string WorkUnitType
		{
			get { return m_WorkUnitType; }
		}

		/// <summary>
		/// Returns the units of work done.  This property is only valid after the
        /// call to Stop() is made.  Throws otherwise.
		/// </summary>
		public long UnitsWorkDone
		{
			get 
			{ 
                if (m_CurrentState != State.Stopped)
                    throw new InvalidOperationException("Expecting PerformanceTimer.m_CurrentState == State.Stopped");

                return m_UnitsWorkDone; 
            }
		}

		/// <summary>
		/// Returns the duration of the timer.  This property is only valid after the
        /// call to Stop() is made.  Throws otherwise.
		/// </summary>
		public TimeSpan Duration
		{
			get 
            {
                if (m_CurrentState != State.Stopped)
                    throw new InvalidOperationException("Expecting PerformanceTimer.m_CurrentState == State.Stopped");

                return m_Duration; 
            }
		}

		/// <summary>
		/// Returns a string representation of the timer's collected information.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
            // This reads Duration and UnitsWorkDone, so ToString throws unless the timer has been
            // stopped.
            StringBuilder timerContent = new StringBuilder();

            timerContent.Append("Categories: ");
            foreach (string category in Categories)
            {
                timerContent.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "[{0}]", category);
            }
 
            timerContent.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, 
				" Duration: {0} seconds", Duration.TotalSeconds);

            // Zero units is treated as "no units tracked", so the work unit type is printed only
            // together with a positive count.
            if (UnitsWorkDone > 0)
			{
                timerContent.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, 
					" Units Work Done: {0} ", UnitsWorkDone);
				if (!Utilities.IsEmptyString(WorkUnitType))
				{
					timerContent.Append(WorkUnitType);
				}
			}

            return timerContent.ToString();
		}
		#endregion
	}
	#endregion

	#region PerformanceTimerRepository
	/// <summary>
    /// This class represents a collection of one or more replication performance 
	/// timers.  For now this object represents the performance timers and it's 
	/// also responsible for controlling their lifetimes. 
	/// </summary>
	internal class PerformanceTimerRepository : IEnumerable
	{
		private const int cInitialPerformanceTimerCapacity = 20; 
		/// <summary>
		/// Add is synchronized for concurrent creation. Enumeration through foreach is not covered
		/// by that wrapper.
		/// </summary>
		private ArrayList m_PerformanceTimerList = ArrayList.Synchronized(new ArrayList(cInitialPerformanceTimerCapacity));

		#region Public Member Functions

		/// <summary>
		/// Constructor
		/// </summary>
		public PerformanceTimerRepository()
		{
		}

		/// <summary>
		/// Creates a new instance of PerformanceTimer.  The new instance
		/// of PerformanceTimer is initialized with the specified category defined 
		/// by 'categories'.
		/// </summary>
        /// <param name="categories">The categories that define the context of this timer</param>
        /// <param name="startImmediately">Start the timer immediately?</param>
		/// <param name="workUnitType">The unit of work done tracked by the timer</param>
		/// <returns>A new instance of PerformanceTimer.</returns>
		public PerformanceTimer CreatePerformanceTimer(
									string[] categories, 
									bool startImmediately,
									string workUnitType)
		{
			// Every timer created here stays in the list for the repository's lifetime, and
			// nothing removes it.
			PerformanceTimer newTimer = new PerformanceTimer(categories, startImmediately, workUnitType);
			m_PerformanceTimerList.Add(newTimer);
			return newTimer;
		}

        /// <summary>
        /// Creates a new instance of PerformanceTimer.  The new instance
        /// of PerformanceTimer is initialized with the specified category defined 
        /// by 'categories'.
        /// </summary>
        /// <param name="categories">The categories that define the context of this timer</param>
        /// <param name="workUnitType">The unit of work done tracked by the timer</param>
        /// <returns>A new instance of PerformanceTimer.</returns>
        public PerformanceTimer CreatePerformanceTimer(
                                    string[] categories, 
                                    string workUnitType)
        {
            return CreatePerformanceTimer(categories, true, workUnitType);
        }

        /// <summary>
        /// Creates a new instance of PerformanceTimer.  The new instance
        /// of PerformanceTimer is initialized with the specified category defined 
        /// by 'categories'.
        /// </summary>
        /// <param name="categories">The categories that define the context of this timer</param>
        /// <param name="startImmediately">Start the timer immediately?</param>
        /// <returns>A new instance of PerformanceTimer.</returns>
        public PerformanceTimer CreatePerformanceTimer(string[] categories, bool startImmediately)
        {
            return CreatePerformanceTimer(categories, startImmediately, null);
        }

        /// <summary>
        /// Creates a new instance of PerformanceTimer.  The new instance
        /// of PerformanceTimer is initialized with the specified category defined 
        /// by 'categories'.
        /// </summary>
        /// <param name="categories">The categories that define the context of this timer</param>
        /// <returns>A new instance of PerformanceTimer.</returns>
        public PerformanceTimer CreatePerformanceTimer(params string[] categories)
        {
            return CreatePerformanceTimer(categories, true, null);
        }

		/// <summary>
		/// Rolls up the performance timers having the specified category defined 
		/// by 'category'.  The new instance of PerformanceTimer is initialized 
		/// with values from the other timers having the specified category defined
		/// by 'categories'.
		/// </summary>
		/// <param name="categories"></param>		
		/// <returns>A new PerformanceTimer object that represents all timers having the
		/// category specified by 'categories'.</returns>
		public PerformanceTimer GetRolledUpTimerOnSpecifiedCategories(params string [] categories)
		{
			// Reading Duration and UnitsWorkDone throws for any matching timer that has not been
			// stopped. All timers in the category must be stopped before the roll-up.
			TimeSpan durationAll = new TimeSpan(0);
			string workUnitType  = null;
			long unitsWorkDone   = 0;
			bool atLeastOneFound = false;

			foreach(PerformanceTimer timer in m_PerformanceTimerList)
        	{
				// An empty 'categories' matches every timer, but the rolled-up constructor then
				// throws because it rejects an empty array.
				if (timer.BelongsToAllSpecifiedCategories(categories))
				{
					// Found one
					atLeastOneFound = true;
					durationAll += timer.Duration;
                    
					// Capture and compare work done totals.
					if (!Utilities.IsEmptyString(timer.WorkUnitType))
					{
						// Example: "rows" 100 plus "rows" 50 gives "rows" 150. A third timer of
						// type "bytes" turns the result into cUndefinedWorkUnitType with 0 units.
						// Later "rows" timers keep it that way, because they no longer equal the
						// stored type.
						if (workUnitType == null) 
						{							
							workUnitType = timer.WorkUnitType;
							unitsWorkDone = timer.UnitsWorkDone;
						}
						else
						{
							// Don't allow between the timers of different names
							// for the same work unit.  We cannot add these regardless
							// of their type.
							if (workUnitType != timer.WorkUnitType)
							{
								workUnitType = PerformanceTimer.cUndefinedWorkUnitType;
								unitsWorkDone = 0;
							}
							else
							{
								unitsWorkDone += timer.UnitsWorkDone;
							}
						}
					}
				}	
			}

			// Null, not an empty timer, tells the caller that no timer carries all the categories.
			if (!atLeastOneFound)
			{
				// none were found, so return null
				return null;
			}

			return PerformanceTimer.CreateRolledUpPerformanceTimer(categories, workUnitType, unitsWorkDone, durationAll);

		}
		#endregion

        #region IEnumerable Members
        public IEnumerator GetEnumerator()
        {
            return m_PerformanceTimerList.GetEnumerator();
        }
        #endregion
    }
    #endregion
}
