/*
 * Registers the license provider and the license info service as Autofac singletons, the latter
 * exposed as LicenseDataService.
 */
using Autofac;

internal class LicensingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<FileLicenseProvider>().SingleInstance();
        builder.RegisterType<LicenseInfoProvider>().As<LicenseDataService>().SingleInstance();
    }
}
