	/// <summary>
	/// Chooses the strategy once per T: DirectCompletionStrategy when the inherited
	/// RunContinuationsAsync is true, HelperCompletionStrategy otherwise, and exposes it through a
	/// read-only Strategy.
	/// </summary>
	class StrategySelector<T> : FeatureFlags3 {
		static ICompletionSource<T> strategy;
        static StrategySelector() { StrategySelector<T>.Strategy = RunContinuationsAsync ? DirectCompletionStrategy<T>.Instance : HelperCompletionStrategy<T>.Instance; }

        /// <summary>
        /// Gets the result completer.
        /// </summary>
        /// <value>The result completer.</value>
        public static ICompletionSource<T> Strategy { get { return StrategySelector<T>.strategy; } private set { StrategySelector<T>.strategy = value; } }
    }
