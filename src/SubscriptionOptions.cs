/*
 * Holds the per-subscription settings that are passed to URI parsing, certificate loading and the
 * endpoint. Clone gives a shallow copy, and Defaults is one shared instance holding the
 * constructor defaults.
 */
using System.ComponentModel;

public class SubscriptionOptions
{
	private bool persistent;

	private string filter;

	private bool autoReconnect;

	private KeyUsageFlags keyOptions;

	private ExpressionTransform target;

	[DefaultValue(false)]
	public bool Persistent
	{
		get { return this.persistent; }
		set { this.persistent = value; }
	}

	[DefaultValue((string)null)]
	public string Filter
	{
		get { return this.filter; }
		set { this.filter = value; }
	}

	[DefaultValue(true)]
	public bool AutoReconnect
	{
		get { return this.autoReconnect; }
		set { this.autoReconnect = value; }
	}

	[DefaultValue(KeyUsageFlags.Exportable | KeyUsageFlags.Persist | KeyUsageFlags.PreferCng)]
	public KeyUsageFlags KeyOptions
	{
		get { return this.keyOptions; }
		set { this.keyOptions = value; }
	}

	[DefaultValue((string)null)]
	public ExpressionTransform Target
	{
		get { return this.target; }
		set { this.target = value; }
	}

	public SubscriptionOptions()
	{
		// These assignments make the real starting values match the DefaultValue attributes;
		// Persistent and Filter already start as false and null.
		this.AutoReconnect = true;
		this.KeyOptions = KeyUsageFlags.Exportable | KeyUsageFlags.Persist | KeyUsageFlags.PreferCng;
	}

	internal SubscriptionOptions Clone()
	{
		// The copy is shallow, so it shares the same Target object with the original.
		return (SubscriptionOptions)this.MemberwiseClone();
	}

	internal static readonly SubscriptionOptions Defaults = new SubscriptionOptions();
}
