using System;

/// <summary>
/// Represents date and time information about created, accessed and modified time of node.
/// </summary>
internal class FileTimes : IEquatable<FileTimes>
{
	private static FileTimes Default;

	private DateTime CreatedDateTime;
	private DateTime LastAccessedDateTime;
	private DateTime LastModifiedDateTime;

	static FileTimes()
	{
		// An all-MinValue instance stands for "no time". MinValue has Unspecified kind, so the
		// normalization below turns it into MinValue with UTC kind.
		FileTimes.Default = new FileTimes(DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
	}

	/// <summary>
	/// Creates a new instance of the <see cref="FileTimes"/> class.
	/// </summary>
	/// <param name="createTime">Date and time when node is created, or null to initialize with current <see cref="DateTime.UtcNow">time</see>.</param>
	/// <param name="lastAccessTime">Date and time when node is last accessed, or null to initialize with current <see cref="DateTime.UtcNow"/> time.</param>
	/// <param name="lastWriteTime">Date and time when node is last modified, or null to initialize with current <see cref="DateTime.UtcNow"/> time.</param>
	public FileTimes(DateTime? createTime = null, DateTime? lastAccessTime = null, DateTime? lastWriteTime = null)
	{
		// A null argument means the current UTC time. Each field reads the clock on its own, so
		// the three defaults can differ slightly.
		this.CreatedDateTime = PrepareCustomDateTime(createTime ?? DateTime.UtcNow);
		this.LastAccessedDateTime = PrepareCustomDateTime(lastAccessTime ?? DateTime.UtcNow);
		this.LastModifiedDateTime = PrepareCustomDateTime(lastWriteTime ?? DateTime.UtcNow);
	}

	/// <summary>
	/// Gets a default node time information which means no-value time.
	/// </summary>
	public static FileTimes Empty => FileTimes.Default;

	/// <summary>
	/// Gets date and time of created node.
	/// </summary>
	public DateTime CreateTime
	{
		get => this.CreatedDateTime;
		private set => this.CreatedDateTime = value;
	}

	/// <summary>
	/// Gets date and time of last access of the node.
	/// </summary>
	public DateTime LastAccessTime
	{
		get => this.LastAccessedDateTime;
		private set => this.LastAccessedDateTime = value;
	}

	/// <summary>
	/// Gets date and time of last change of node.
	/// </summary>
	public DateTime LastWriteTime
	{
		get => this.LastModifiedDateTime;
		private set => this.LastModifiedDateTime = value;
	}

	/// <summary>
	/// Converts the date time to UTC. Unspecified kind is treated as UTC.
	/// </summary>
	/// <returns>Date and time data structure that is known to be at UTC.</returns>
	private DateTime PrepareCustomDateTime(DateTime dateTime)
	{
		switch (dateTime.Kind)
		{
			case DateTimeKind.Unspecified:
				// Unspecified time is relabelled as UTC without shifting. Fractions of a second
				// are dropped, so 12:00:00.750 becomes 12:00:00 UTC.
				return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, DateTimeKind.Utc);
			case DateTimeKind.Local:
				// Local time is converted, so the stored value is always UTC when it was Local or
				// Unspecified.
				return dateTime.ToUniversalTime();
			default:
				return dateTime;
		}
	}

	/// <summary>
	/// Determines whether the node time is equal with other node time.
	/// </summary>
	public bool Equals(FileTimes? other)
	{
		if (other is null)
			return false;

		if (ReferenceEquals(this, other))
			return true;

		if (!this.CreateTime.Equals(other.CreateTime))
			return false;

		if (!this.LastAccessTime.Equals(other.LastAccessTime))
			return false;

		if (!this.LastWriteTime.Equals(other.LastWriteTime))
			return false;

		return true;
	}

	/// <summary>
	/// Creates copy of this instance with different Create time.
	/// </summary>
	/// <param name="createdTime">New create time.</param>
	/// <returns>Clone of this instance with new creation time.</returns>
	public FileTimes WithCreateTime(DateTime createdTime)
	{
		// The copy goes through the constructor, so the new value is normalized too. The existing
		// values are already UTC and stay the same.
		return new FileTimes(createdTime, this.LastAccessTime, this.LastWriteTime);
	}

	/// <summary>
	/// Creates copy of this instance with different Last Access time.
	/// </summary>
	/// <param name="lastAccessTime">New Last Access time.</param>
	/// <returns>Clone of this instance with new Last Access time.</returns>
	public FileTimes WithLastAccessTime(DateTime lastAccessTime)
	{
		return new FileTimes(this.CreateTime, lastAccessTime, this.LastWriteTime);
	}

	/// <summary>
	/// Creates copy of this instance with different Last Write time.
	/// </summary>
	/// <param name="lastWriteTime">New Last Write time.</param>
	/// <returns>Clone of this instance with new Last Write time.</returns>
	public FileTimes WithLastWriteTime(DateTime lastWriteTime)
	{
		return new FileTimes(this.CreateTime, this.LastAccessTime, lastWriteTime);
	}

	/// <summary>
	/// Determines whether the node times are null or equal to <see cref="Empty"/>.
	/// </summary>
	public static bool IsEmpty(FileTimes? nodeTimes)
	{
		// Equality compares all three times. An instance with even one time set is not empty.
		return nodeTimes == null || nodeTimes.Equals(FileTimes.Empty);
	}

	public static bool operator==(FileTimes? left, FileTimes? right)
	{
		return Equals(left, right);
	}

	public static bool operator!=(FileTimes? left, FileTimes? right)
	{
		return !Equals(left, right);
	}

	/// <summary>
	/// Determines whether the specified object equals to this instance.
	/// </summary>
	/// <param name="obj">The <see cref="FileTimes"/> instance to compare with.</param>
	public override bool Equals(object? obj)
	{
		if (ReferenceEquals(this, obj))
			return true;

		if (obj == null)
			return false;

		if (obj.GetType() != this.GetType())
			return false;

		return Equals((FileTimes)obj);
	}

	/// <summary>
	/// Gets the hashcode as hash of current create, access and modify times.
	/// </summary>
	public override int GetHashCode()
	{
		// The hash combines all three times, which matches Equals.
		return (((this.CreateTime.GetHashCode() * 397) ^ this.LastAccessTime.GetHashCode()) * 397) ^ this.LastWriteTime.GetHashCode();
	}

	public override string ToString()
	{
		return StringFormatter.Format("CreateTime: {0}, LastAccessTime: {1}, LastWriteTime: {2}", this.CreateTime, this.LastAccessTime, this.LastWriteTime);
	}
}
