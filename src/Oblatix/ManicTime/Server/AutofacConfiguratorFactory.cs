using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Multitenancy.Users;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    public static AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments,
        ServerRuntimeContext runtimeContext) => new(appSettings, startupArguments, runtimeContext);
}

/// <summary>
/// Builds the one container of the server.
/// </summary>
public class AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments, ServerRuntimeContext runtimeContext)
{
    public IServiceProvider Configure()
    {
        KeyMaterialLoader.LoadKey();
        KeyMaterialLoader.LoadIv();
        var snapshot = appSettings.GetSnapshot();
        HostEnvironment.Type = snapshot.Get<HostEnvironmentType?>("HostEnvironment") ?? HostEnvironmentType.OnPremises;

        var builder = new ContainerBuilder();
        builder.Populate(new ServiceCollection());
        builder.RegisterInstance(LoggerFactory.Create(logging =>
        {
            if (ApplicationLog.Writer != null)
            {
                logging.AddProvider(ApplicationLog.Writer);
            }
        })).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
        builder.RegisterInstance(appSettings);
        builder.RegisterInstance(startupArguments);
        builder.RegisterInstance(runtimeContext);
        builder.RegisterInstance(TimeProvider.System);
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(new SqliteStore(Path.Combine(snapshot.DataDir(), "Server.db")));

        builder.RegisterModule<LicensingModule>();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterPrimaryTeams();
        builder.RegisterActiveDirectory();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();

        builder.RegisterType<LicenseService>().SingleInstance();
        builder.RegisterType<LicenseWriter>().SingleInstance();
        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<DocumentVersionHasher>().SingleInstance();
        if (HostEnvironment.Type == HostEnvironmentType.Cloud)
        {
            builder.RegisterType<CloudWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        }
        else
        {
            builder.RegisterType<HashedWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        }

        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().AsSelf().As<IObservable<TeamSaved>>().SingleInstance();
        builder.RegisterType<TeamMembersChecker>().InstancePerLifetimeScope();
        builder.RegisterType<VisibleUsersChecker>().InstancePerLifetimeScope();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();

        builder.RegisterType<UserAccessor>().As<IUserAccessor>().InstancePerLifetimeScope();
        builder.RegisterType<AuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>().InstancePerLifetimeScope();
        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();

        return new AutofacServiceProvider(builder.Build());
    }
}
