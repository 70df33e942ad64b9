using System;

/// <summary>
/// <see cref="ConnectionTimeouts"/> whose timeouts can be changed after the instance has been created.
/// </summary>
internal class ChannelTimeouts : ConnectionTimeouts
{
    #region Private fields
    /// <summary>
    /// Null until a Set* method is called; until then every getter falls back to the values given
    /// to the constructor.
    /// </summary>
    private ConnectionTimeouts _overrides;
    #endregion


    #region Ctor
    public ChannelTimeouts(TimeSpan readTimeout, TimeSpan writeTimeout, TimeSpan pollTimeout)
        : base(readTimeout, writeTimeout, pollTimeout)
    {
    }


    public ChannelTimeouts(TimeSpan readTimeout, TimeSpan writeTimeout)
        : base(readTimeout, writeTimeout)
    {
    }


    public ChannelTimeouts(int readTimeout, int writeTimeout, int pollTimeout)
        : base(readTimeout, writeTimeout, pollTimeout)
    {
    }


    public ChannelTimeouts(int readTimeout, int writeTimeout)
        : base(readTimeout, writeTimeout)
    {
    }


    public ChannelTimeouts(TimeSpan timeout)
        : base(timeout)
    {
    }


    public ChannelTimeouts(int timeout)
        : base(timeout)
    {
    }
    #endregion


    #region Properties
    public override TimeSpan ReadTimeout
    {
        get { return _overrides != null ? _overrides.ReadTimeout : base.ReadTimeout; }
    }


    public override TimeSpan WriteTimeout
    {
        get { return _overrides != null ? _overrides.WriteTimeout : base.WriteTimeout; }
    }


    public override TimeSpan PollTimeout
    {
        get { return _overrides != null ? _overrides.PollTimeout : base.PollTimeout; }
    }


    public override int ReadTimeoutMilliseconds
    {
        get { return _overrides != null ? _overrides.ReadTimeoutMilliseconds : base.ReadTimeoutMilliseconds; }
    }


    public int NormalizedReadTimeout
    {
        get
        {
            // This getter reads the read timeout and NormalizedWriteTimeout reads the write
            // timeout; both map non-positive values to -1.
            return _overrides != null
                ? ToSentinelValue(_overrides.ReadTimeoutMilliseconds)
                : ToSentinelValue(base.ReadTimeoutMilliseconds);
        }
    }


    public override int WriteTimeoutMilliseconds
    {
        get { return _overrides != null ? _overrides.WriteTimeoutMilliseconds : base.WriteTimeoutMilliseconds; }
    }


    public int NormalizedWriteTimeout
    {
        get
        {
            return _overrides != null
                ? ToSentinelValue(_overrides.WriteTimeoutMilliseconds)
                : ToSentinelValue(base.WriteTimeoutMilliseconds);
        }
    }


    public override int PollTimeoutMilliseconds
    {
        get { return _overrides != null ? _overrides.PollTimeoutMilliseconds : base.PollTimeoutMilliseconds; }
    }
    #endregion


    #region Methods
    /// <summary>
    /// Sets both the read and the write timeouts.
    /// </summary>
    /// <param name="value">The timeout in milliseconds.</param>
    public void SetAllTimeouts(int value)
    {
        // Only the timeouts that are passed are replaced; null keeps the value from the earlier
        // override, or from the base when there is none yet.
        int timeout = ValidateTimeout(value);
        _overrides = _overrides == null
            ? WithTimeouts(timeout, timeout, null)
            : _overrides.WithTimeouts(timeout, timeout, null);
    }


    /// <summary>
    /// Sets the read timeout.
    /// </summary>
    /// <param name="value">The timeout in milliseconds.</param>
    public void SetPrimaryTimeout(int value)
    {
        int timeout = ValidateTimeout(value);
        _overrides = _overrides == null
            ? WithTimeouts(timeout, null, null)
            : _overrides.WithTimeouts(timeout, null, null);
    }


    /// <summary>
    /// Sets the write timeout.
    /// </summary>
    /// <param name="value">The timeout in milliseconds.</param>
    public void SetSecondaryTimeout(int value)
    {
        int timeout = ValidateTimeout(value);
        _overrides = _overrides == null
            ? WithTimeouts(null, timeout, null)
            : _overrides.WithTimeouts(null, timeout, null);
    }


    /// <summary>
    /// Validates the timeout; non-positive values mean infinite (-1), positive values are at least one second.
    /// </summary>
    private static int ValidateTimeout(int value)
    {
        // -1 is the lowest value allowed; -2 throws.
        if (value < -1)
        {
            throw ArgumentExceptionFactory.CreateArgumentOutOfRangeException(nameof(value), value, "Timeout is out of range of valid values.");
        }

        if (value <= 0)
        {
            // Zero and -1 both mean infinite, stored as -1.
            return -1;
        }

        if (value >= 1000)
        {
            return value;
        }

        // Values from 1 to 999 are raised to 1000, so 250 becomes 1000 and 1500 stays 1500.
        return 1000;
    }


    /// <summary>
    /// Converts non-positive timeouts to -1.
    /// </summary>
    public static int ToSentinelValue(int value)
    {
        // For example 0 and -5 both become -1, and 30000 stays 30000.
        if (value > 0)
        {
            return value;
        }

        return -1;
    }
    #endregion
}
