/*
 * Registers the proxy's configuration, command handlers and, on Windows only, service-management
 * components with a Castle Windsor container.
 */
using System;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using FluentValidation;
using Rebex.TlsProxy.Config;

public static class WindsorRegistrations
{
    public static IWindsorContainer RegisterTlsProxyServices(this IWindsorContainer container)
    {
        var stopOnTermination = OperatingSystem.IsWindows();
        container.Register(
            Component.For<IValidator<TlsProxyConfiguration>>().ImplementedBy<TlsProxyConfigurationValidator>()
                .LifestyleTransient());
        // ServiceManager2 is registered under the name "RebexTlsProxy" so that ServiceInstaller
        // can resolve it by name. Off Windows, neither component is registered.
        if (stopOnTermination)
            container.Register(Component.For<ServiceManager2>().UsingFactoryMethod(() => new ServiceManager2(ServiceRegistration.Definition)).Named("RebexTlsProxy"));
        return container;
    }

    public static IWindsorContainer RegisterCoreServices(this IWindsorContainer container)
    {
        var stopOnTermination = OperatingSystem.IsWindows();
        // Both factories load from the same config path, but the command component passes false
        // and the shared configuration passes true. The configuration is a singleton, so every
        // resolve sees one instance.
        container.Register(
            Component.For<CliCommandRouter>(),
            Component.For<ProxyStarter>(),
            Component.For<CertGenHandler>(),
            Component.For<CertInfoHandler>(),
            Component.For<TunnelConfigCommands>().UsingFactoryMethod(() => new TunnelConfigCommands(ConfigHelper.LoadOrDefault(AppPaths.ConfigFilePath, false))),
            Component.For<TlsProxyConfiguration>().UsingFactoryMethod(() => ConfigHelper.LoadOrDefault(AppPaths.ConfigFilePath, true)).OnlyNewServices().LifestyleSingleton(),
            Component.For<IProxySettings>().ImplementedBy<ProxySettings>().OnlyNewServices()
        );
        // The factory resolves the named ServiceManager2 only when ServiceInstaller itself is
        // resolved, so RegisterTlsProxyServices must have run on this container by then.
        if (stopOnTermination)
            container.Register(
                Component.For<ServiceInstaller>()
                    .UsingFactoryMethod((kernel) => new ServiceInstaller(
                        KernelResolveExtensions.ResolveNamed<ServiceManager2>(kernel, "RebexTlsProxy"),
                        KernelResolveExtensions.Resolve<CliCommandRouter>(kernel)
                        ))
            );
        return container;
    }

    /// <summary>
    /// Create a Windsor container that can construct a proxy service
    /// and a service shell
    /// </summary>
    public static WindsorContainer BuildContainer()
    {
        // The cast holds because each extension returns the container it was given. TLS proxy
        // services are registered before the core components that depend on them.
        return (WindsorContainer)new WindsorContainer()
            .RegisterTlsProxyServices()
            .RegisterCoreServices();
    }
}
