/*
 * Lazily creates five process-wide converter instances. Each getter publishes its instance with
 * Interlocked.CompareExchange, so racing threads may each construct one, but only the first stored
 * instance is kept and every caller receives that same object.
 */
using System.Threading;

#nullable disable
internal static class SingletonHolder
{
  private static CngKeyConverter primary;
  private static CngKeyConverter secondary;
  private static CngKeyConverter tertiary;
  /// <summary>
  /// Unlike the other four fields, this one is typed as IPublicKeyCodec.
  /// </summary>
  private static IPublicKeyCodec quaternary;
  private static CngKeyConverter quinary;

  public static CngKeyConverter Primary
  {
    get
    {
      if (SingletonHolder.primary == null)
        Interlocked.CompareExchange<CngKeyConverter>(ref SingletonHolder.primary, new ServiceActivator(), null);
      return SingletonHolder.primary;
    }
  }

  public static CngKeyConverter Secondary
  {
    get
    {
      if (SingletonHolder.secondary == null)
        Interlocked.CompareExchange<CngKeyConverter>(ref SingletonHolder.secondary, new ServiceContainer(), null);
      return SingletonHolder.secondary;
    }
  }

  public static CngKeyConverter Tertiary
  {
    get
    {
      if (SingletonHolder.tertiary == null)
        Interlocked.CompareExchange<CngKeyConverter>(ref SingletonHolder.tertiary, new ServiceRegistry(), null);
      return SingletonHolder.tertiary;
    }
  }

  public static IPublicKeyCodec Quaternary
  {
    get
    {
      if (SingletonHolder.quaternary == null)
        Interlocked.CompareExchange<IPublicKeyCodec>(ref SingletonHolder.quaternary, new FactoryActivator(), null);
      return SingletonHolder.quaternary;
    }
  }

  public static CngKeyConverter Quinary
  {
    get
    {
      if (SingletonHolder.quinary == null)
        Interlocked.CompareExchange<CngKeyConverter>(ref SingletonHolder.quinary, new KeyBlobConverter(), null);
      return SingletonHolder.quinary;
    }
  }
}
