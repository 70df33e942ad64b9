	/// <summary>
	/// Runs a CompletedTasks call and sets CompletedTasks.ebv (true on enable, false on disable)
	/// under one shared lock, so the two steps of one method never interleave with the other's.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough()]
	class FlagLock {
		static readonly object syncRoot = new object();
        public static void EnableState()
        {
            lock (syncRoot)
            {
                CompletedTasks.rqu();
                CompletedTasks.ebv = true;
            }
        }
        public static void DisableState()
        {
            lock (syncRoot)
            {
                CompletedTasks.rqv();
                CompletedTasks.ebv = false;
            }
        }
    }
