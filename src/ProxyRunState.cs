/*
 * Tracks cancellation across nested runs: a state counts as cancelled when its own token, or the
 * token of any ancestor linked through CreateChild, has requested it.
 */
using System.Threading;


sealed class ProxyRunState {
	readonly CancellationToken cancelToken;

	ProxyRunState parent = null;

	public bool IsCancelled {
		get {
			if(cancelToken.IsCancellationRequested) return true;
			if(parent == null) return false;

			return parent.IsCancelled;
		}
	}

	public ProxyRunState(CancellationToken cancelToken) {
		this.cancelToken = cancelToken;
	}

	public ProxyRunState CreateChild(CancellationToken cancelToken) {
		var derivative = new ProxyRunState(cancelToken);
		derivative.parent = this;
		return derivative;
	}
}
