using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Rebex.Net;

namespace Rebex.TlsProxy
{
	/// <summary>
	/// Represents the collection of related tunnels.
	/// </summary>
	public class TunnelGroup : IEnumerable<ProxyEndpoint2>
	{
		private const string NoServerName = "";
		private const string AnyServerName = "*";
		private static int lastId;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly int id;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string label;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly IPEndPoint inboundEndPoint;
		private readonly IStringMapper optionNames;
		private readonly Dictionary<string, ProxyEndpoint2> definitionsByServerName;
		private readonly List<ProxyEndpoint2> definitions;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool isSingleDefinition;
		private ProxyEndpoint2 defaultDefinition;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool hasError;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool isActivated;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Protocol? inboundProtocol;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private TlsVersion tlsVersion;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private TlsVersion? optionalTlsVersion;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string protocolDescription;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string targetDescription;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string target;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int? dhKeySize;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int port;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string serverNameList;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool isFallback;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool isPassthrough;

		/// <summary>
		/// Gets unique ID specific to given instance of this group.
		/// Can be used to identify tunnels belonging together when
		/// collecting the telemetry data.
		/// </summary>
		public int Id => id;

		/// <summary>
		/// Gets description of the agreed inbound endpoint.
		/// If the group contains multiple tunnel definitions with
		/// different names, the inbound endpoint is used instead.
		/// </summary>
		public string Label { get => label; private set => label = value; }

		/// <summary>
		/// Gets inbound endpoint that the proxy should listen at.
		/// </summary>
		public IPEndPoint EndPoint => inboundEndPoint;

		/// <summary>
		/// Gets number of tunnels in the group.
		/// </summary>
		public int Count => definitions.Count;

		/// <summary>
		/// Gets whether the tunnels in the group are distinguished
		/// by server names presented by the clients.
		/// </summary>
		public bool IsSingleDefinition { get => isSingleDefinition; private set => isSingleDefinition = value; }

		/// <summary>
		/// Gets inbound context of the tunnel handling inbound connections
		/// that don't present server name using SNI.
		/// </summary>
		public CertificateChain Listener =>
			defaultDefinition?.InContext;

		/// <summary>
		/// Gets whether tunnel definition contains error that prevents
		/// activating the tunnel.
		/// </summary>
		public bool HasError { get => hasError; private set => hasError = value; }

		/// <summary>
		/// Gets whether the group was activated and thus available for
		/// processing the traffic.
		/// </summary>
		public bool IsActivated { get => isActivated; private set => isActivated = value; }

		/// <summary>
		/// Gets protocol supported/required inside the tunnel.
		/// </summary>
		public Protocol Protocol => FirstDefinition.InProtocol;

		/// <summary>
		/// Gets outbound protocol.
		/// Set to non-null valid value only after
		/// <see cref="Activate"/> is called.
		/// </summary>
		public Protocol? InboundProtocol { get => inboundProtocol; private set => inboundProtocol = value; }

		/// <summary>
		/// Gets TLS versions the endpoint supports inside the tunnel on
		/// inbound connections.
		/// </summary>
		public TlsVersion TlsVersion { get => tlsVersion; private set => tlsVersion = value; }

		/// <summary>
		/// Gets TLS version to be used in outbound direction over tunnel.
		/// Set to non-null value only after
		/// <see cref="Activate"/> is called.
		/// </summary>
		public TlsVersion? OptionalTlsVersion { get => optionalTlsVersion; private set => optionalTlsVersion = value; }

		/// <summary>
		/// Gets formated description of the tunnel (especially used
		/// with logging).
		/// Set to a valid string value only after <see cref="Activate"/>
		/// is called.
		/// </summary>
		public string ProtocolDescription { get => protocolDescription; private set => protocolDescription = value; }

		/// <summary>
		/// Gets description of the outbound connection target to be established
		/// by the proxy after establishing inbound connection.
		/// Set to a valid string value only after <see cref="Activate"/>
		/// is called.
		/// </summary>
		public string TargetDescription { get => targetDescription; private set => targetDescription = value; }

		/// <summary>
		/// Gets description of the outbound connection endpoint to be
		/// established by the proxy after establishing inbound connection.
		/// If endpoint addresses are resolved dynamically,
		/// this property will contain short
		/// description of that method instead of a specific endpoint value.
		/// Set to a valid string value only after <see cref="Activate"/>
		/// is called.
		/// </summary>
		public string Target { get => target; private set => target = value; }

		/// <summary>
		/// Gets size of the DH keys the inbound endpoints are willing to send.
		/// For values see constants
		/// <see cref="TlsParameters.DiffieHellmanKeyExchange512"/>,
		/// <see cref="TlsParameters.DiffieHellmanKeyExchange1024"/>,
		/// <see cref="TlsParameters.DiffieHellmanKeyExchange2048"/>, and
		/// <see cref="TlsParameters.DiffieHellmanKeyExchange4096"/>.
		/// </summary>
		public int? DhKeySize { get => dhKeySize; private set => dhKeySize = value; }

		/// <summary>
		/// Gets inbound negotiation timeout, in milliseconds.
		/// </summary>
		public int Port { get => port; private set => port = value; }

		/// <summary>
		/// Gets comma separated list of values for
		/// server names (<see cref="IStringMapper.GetOptionName(string)"/>) supported by the endpoint.
		/// </summary>
		public string ServerNameList { get => serverNameList; private set => serverNameList = value; }

		/// <summary>
		/// Gets whether at least one of the tunnels requests
		/// a client certificate.
		/// </summary>
		public bool IsFallback { get => isFallback; private set => isFallback = value; }

		/// <summary>
		/// Gets whether at least one of the tunnels logs the client hello
		/// in debug mode.
		/// </summary>
		public bool IsPassthrough { get => isPassthrough; private set => isPassthrough = value; }

		/// <summary>
		/// Gets buffer size that should suit all conditions the TLS Proxy
		/// will be used for.
		/// </summary>
		public int Timeout => 2000;

		/// <summary>
		/// Initializes.
		/// </summary>
		/// <param name="endPoint">
		/// Inbound endpoint.
		/// </param>
		/// <param name="nameTable">
		/// Table converting string values to delegates for selecting
		/// settings in user configuration.
		/// </param>
		/// <exception cref="ArgumentNullException"><paramref name="endPoint"/>
		/// or <paramref name="nameTable"/> is <c>null</c>.</exception>
		public TunnelGroup(IPEndPoint endPoint, IStringMapper nameTable)
		{
			// Interlocked keeps ids unique across groups built on different threads. The first
			// group gets 1.
			id = Interlocked.Increment(ref lastId);

			inboundEndPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
			optionNames = nameTable ?? throw new ArgumentNullException(nameof(nameTable));
			definitionsByServerName = new Dictionary<string, ProxyEndpoint2>();
			definitions = new List<ProxyEndpoint2>();

			// Sets the initial label to the endpoint, so ToString has a value before activation.
			Deactivate();
		}

		/// <summary>
		/// Gets first tunnel in the group.
		/// Use it for configuring shared outbound values.
		/// </summary>
		/// <exception cref="InvalidOperationException">Group is empty.</exception>
		public ProxyEndpoint2 FirstDefinition => Count > 0 ? definitions[0] : throw new InvalidOperationException("Group is empty.");

		/// <summary>
		/// Prepares the group for traversing the traffic.
		/// Also determines values as derived from the collection of tunnel
		/// definitions added to this instance.
		/// </summary>
		/// <exception cref="InvalidOperationException">
		/// Group was already activated, or it contains errors.
		/// </exception>
		public void Activate()
		{
			if (IsActivated)
				throw new InvalidOperationException("Group is already activated.");
			if (Count <= 0)
				throw new InvalidOperationException("Group is empty.");

			// OR-ing every inbound protocol flag and comparing with the first catches any
			// definition whose protocol differs, since a mismatch adds bits the first lacks.
			// Starts from default(Protocol), so a single definition always passes.
			if (definitions.Aggregate(default(Protocol), (combined, definition) => combined | definition.InProtocol) != FirstDefinition.InProtocol)
				throw new InvalidOperationException("Inconsistent group (protocol).");

			// When server-name routing is off, more than one definition can only come from an
			// AddDefinition that already reported an error. Activation refuses such a group.
			if (IsSingleDefinition)
				ServerNameList = string.Join(", ", definitionsByServerName.Keys.ToArray());
			else if (Count > 1)
				throw new InvalidOperationException("Inconsistent group (count).");
			// The no-SNI definition, or "*" if one exists, handles clients that send no server
			// name. When neither exists, the first definition is used as the listener.
			var fallback = FindDefinition(null);
			defaultDefinition = fallback ?? FirstDefinition;

			// A single definition keeps its full name. Several definitions share a label only when
			// all their short names are equal; otherwise the endpoint text is used.
			if (Count == 1)
				Label = FirstDefinition.FullName;
			else if (HasError)
				throw new InvalidOperationException("Group contains errors.");
			else
				ForAllSame(definition => definition.ShortName, (first, other) => first == other, value => Label = value, () => Label = EndPoint.ToString());
			// Guards against an empty or blank short name, which would otherwise leave the label
			// empty.
			if (string.IsNullOrWhiteSpace(Label))
				Label = EndPoint.ToString();

			// Inbound TLS versions, and at line 278 the DH key size, must be identical across the
			// group, so Activate throws on a mismatch. Outbound settings are merely reported as
			// unknown.
			ForAllSame(definition => definition.InTlsVersion, (first, other) => first == other, value => TlsVersion = value, () => throw new InvalidOperationException("Inconsistent group (TLS versions)."));

			ProtocolDescription = TlsFormatHelpers.FormatProtocolVersion(Protocol, TlsVersion);

			ForAllSame(definition => definition.OutProtocol, (first, other) => first == other, value => InboundProtocol = value, () => InboundProtocol = null);
			ForAllSame(definition => definition.OutTlsVersion, (first, other) => first == other, value => OptionalTlsVersion = value, () => OptionalTlsVersion = null);
			// "?" marks outbound protocol or version differing between tunnels, since no single
			// value describes them.
			TargetDescription = (InboundProtocol == null || OptionalTlsVersion == null) ? "?" : TlsFormatHelpers.FormatProtocolVersion(InboundProtocol.Value, OptionalTlsVersion.Value);

			// When all definitions share one outbound endpoint, that endpoint is shown; otherwise
			// a fixed phrase replaces it, because the target depends on the server name the client
			// presents.
			ForAllSame(definition => definition.OutEndPoint, (first, other) => first == other, value => Target = value.ToString(), () => Target = "targets selected by server name");

			ForAllSame(definition => definition.DhKeySize, (first, other) => first == other, value => DhKeySize = value, () => throw new InvalidOperationException("Inconsistent group (DH key size)."));

			// Despite its name, Port holds the negotiation timeout. When the definitions disagree,
			// the timeout of the no-server-name definition wins, and 45 applies only when no such
			// definition exists.
			ForAllSame(definition => definition.NegotiateTimeoutMs, (first, other) => first == other, value => Port = value, () => Port = fallback != null ? fallback.NegotiateTimeoutMs : 45);

			// Each of these flags is true when any one definition requests it, because all
			// definitions share the listener.
			IsFallback = definitions.Aggregate(false, (any, definition) => any || definition.RequestClientCertificate);
			IsPassthrough = definitions.Aggregate(false, (any, definition) => any || definition.LogClientHelloInDebug);

			IsActivated = true;
		}
		private void ForAllSame<T>(Func<ProxyEndpoint2, T> selector, Func<T, T, bool> comparer, Action<T> onSame, Action onDifferent)
		{
			// Compares every later value against the first one, not pairwise. It calls exactly one
			// of onSame or onDifferent and stops at the first mismatch. With a single definition
			// it always calls onSame. A null first value matches only later nulls, so the comparer
			// never receives a null first argument.
			T firstValue = selector(definitions[0]);
			for (int index = 1; ; index++)
			{
				if (index >= definitions.Count)
				{
					onSame(firstValue);
					break;
				}
				var definition = definitions[index];
				bool firstIsNull = firstValue == null;
				var value = selector(definition);
				if (firstIsNull
					? value != null
					: !comparer(firstValue, value))
				{
					onDifferent();
					break;
				}
			}
		}

		/// <summary>
		/// Returns the group to the state before activation
		/// (see <see cref="Activate"/>).
		/// </summary>
		public void Deactivate()
		{
			// Derived values computed by Activate are left in place; only the flag and the label
			// are reset before Activate runs again.
			IsActivated = false;
			Label = EndPoint.ToString();
		}

		/// <summary>
		/// Adds a tunnel to group.
		/// </summary>
		/// <param name="definition">Tunnel definition to add to the group.</param>
		/// <exception cref="InvalidOperationException">Group is activated.
		/// -or-
		/// Passed tunnel has different inbound endpoint.
		/// </exception>
		public void AddDefinition(ProxyEndpoint2 definition)
		{
			if (IsActivated)
				throw new InvalidOperationException("Cannot modify activated instance.");
			if (!EndPoint.Equals(definition.InEndPoint))
				throw new InvalidOperationException("Binding endpoint mismatch.");

			// check whether adding new tunnel does not violate tunnel group
			// rules
			bool isSni = TlsFormatHelpers.IsSniProtocol(definition.InProtocol);
			// The first definition sets the protocol, TLS versions and DH key size that every
			// later one must match. Each mismatch is reported through ReportError, which also sets
			// HasError.
			if (Count > 0)
			{
				// Sharing an address is only possible when the inbound protocol carries SNI,
				// because the server name is the only key used to tell tunnels apart.
				if (!isSni)
					ReportError($"Cannot activate tunnel definition {definition}. " +
						$"Multiple tunnel definitions (using {optionNames.GetOptionName("ServerNames")}) " +
						$"are allowed only for tunnels using {TlsFormatHelpers.JoinSniProtocolNames(" or ")} for inbound protocol");

				CheckSame(definition, definition.InProtocol == FirstDefinition.InProtocol, "inbound 'protocol'");
				CheckSame(definition, definition.InTlsVersion == FirstDefinition.InTlsVersion, "inbound 'TLS versions'");
				CheckSame(definition, definition.DhKeySize == FirstDefinition.DhKeySize, "'DH key size'");
			}

			// determine tunnel distribution method
			if (isSni && definition.ServerNames.Count > 0)
			{
				IsSingleDefinition = true;

				// just add the tunnel to collection of tunnels with
				// corresponding server names
				foreach (var serverName in definition.ServerNames)
				{
					// Server names must be unique across the whole group, so one client name never
					// maps to two tunnels.
					if (definitionsByServerName.TryGetValue(serverName, out ProxyEndpoint2 existing))
						AppConstants.Fail($"Cannot activate tunnel definition {definition}, " +
							$"because another definition ({existing}) already specified " +
							$"the same {optionNames.GetOptionName("ServerNames")} = '{serverName}'");

					// A definition stored under the empty key, meaning no server names, excludes
					// any definition with server names at the same address, whichever one was
					// added first.
					if (definitionsByServerName.TryGetValue(NoServerName, out existing))
						AppConstants.Fail($"Cannot activate tunnel definition {definition}, " +
							$"because there is another definition ({existing}), which " +
							$"has disabled '{optionNames.GetOptionName("ServerNames")}'");

					definitionsByServerName.Add(serverName, definition);
				}
			}
			else
			{
				// add the tunnel among catch-alls
				if (Count == 0)
					definitionsByServerName.Add(NoServerName, definition);
				else
					ReportError($"Cannot activate tunnel definition {definition}, " +
						$"because another definition using the same inbound address:port exists ({definitions[0]}). " +
						$"To enable multiple definitions for shared inbound address:port, please specify {optionNames.GetOptionName("ServerNames")}");
			}

			// The definition is appended even after an error was reported, so Activate can still
			// see it and reject the group.
			definitions.Add(definition);
		}

		private void CheckSame(ProxyEndpoint2 definition, bool isSame, string settingName)
		{
			if (!isSame)
				ReportError($"Cannot activate tunnel definition {definition}, " +
					 $"because another definition ({FirstDefinition}) already defined different {settingName}.\n" +
					 $"When using '{optionNames.GetOptionName("ServerNames")}' all tunnel definitions associated " +
					 $"with the same inbound address ({definition.InEndPoint}) have to define the same {settingName}");
		}

		private void ReportError(string message)
		{
			HasError = true;
			AppConstants.Fail(message);
		}

		/// <summary>
		/// Returns tunnel definition for a given server name
		/// or lack thereof.
		/// </summary>
		/// <param name="serverName">
		/// Server name (SNI value) or lack thereof.
		/// </param>
		/// <returns>
		/// Tunnel definition to use for given inbound connection.
		/// </returns>
		/// <exception cref="InvalidOperationException">
		/// <see cref="Activate"/> was not called yet.
		/// </exception>
		/// <seealso cref="Activate"/>
		public ProxyEndpoint2 GetDefinition(string serverName)
		{
			if (!IsActivated)
				throw new InvalidOperationException("Group was not activated yet.");

			return FindDefinition(serverName);
		}
		private ProxyEndpoint2 FindDefinition(string serverName)
		{
			// Without server-name routing, the group holds at most one valid definition, so every
			// name maps to it.
			if (!IsSingleDefinition)
				return FirstDefinition;

			string key = serverName ?? NoServerName;
			if (definitionsByServerName.TryGetValue(key, out ProxyEndpoint2 definition))
				return definition;

			// Lookup order is exact name, then "*", then the definition without server names. A
			// client without SNI passes null, which is looked up as the empty key first. It can
			// still reach "*" before the no-name entry.
			if (definitionsByServerName.TryGetValue(AnyServerName, out definition))
				return definition;

			if (definitionsByServerName.TryGetValue(NoServerName, out definition))
				return definition;

			return null;
		}

		/// <summary>
		/// Returns string representation of the instance.
		/// </summary>
		/// <returns>String representation of the instance.</returns>
		public override string ToString()
		{
			return Label;
		}

		// IEnumerable<ProxyEndpoint2> members
		IEnumerator<ProxyEndpoint2> IEnumerable<ProxyEndpoint2>.GetEnumerator()
		{
			return definitions.GetEnumerator();
		}

		// IEnumerable members
		IEnumerator IEnumerable.GetEnumerator()
		{
			return definitions.GetEnumerator();
		}
	}
}
