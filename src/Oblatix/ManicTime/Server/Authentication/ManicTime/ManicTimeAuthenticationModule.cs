using Autofac;
using Microsoft.AspNetCore.DataProtection.Repositories;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<FileXmlRepository>().As<IXmlRepository>().SingleInstance();
    }
}

public static class DataProtectionSettings
{
    public static string Path => "DataProtection-Keys";
}
