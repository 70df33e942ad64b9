	/// <summary>
	/// Computes RunContinuationsAsync once in the static constructor from ArgumentValidator.uvm;
	/// the private setter means nothing else shown can change it later.
	/// </summary>
	class FeatureFlags3 {
		static bool runContinuationsAsync;
        static FeatureFlags3() { RunContinuationsAsync = DetectRunContinuationsAsync(); }
        
        public static bool RunContinuationsAsync { get { return runContinuationsAsync; } private set { runContinuationsAsync = value; } }
        private static bool DetectRunContinuationsAsync()
        {
            if (ArgumentValidator.uvm) return true;
            return false;
        }
    }
