/*
 * Starts the web server. Key material is set up first. Autofac then replaces the default service
 * provider, and most of the program's services are held in it as single instances. Requests pass
 * through authentication, routing, the UI, the user context middleware and authorization before
 * reaching controllers. By default, controllers need a user signed in through the token scheme.
 * Startup services run through one hosted service once the host starts.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public class Program
{
    public static void Main(string[] args)
    {
        // Both calls come before the builder, so the cipher's key and IV exist before any service
        // can encrypt or decrypt. LicensingTests shows that the cipher throws a "not been set"
        // error without them.
        KeyMaterialLoader.InitializeKey();
        KeyMaterialLoader.InitializeIv();

        var builder = WebApplication.CreateBuilder(args);
        // Autofac becomes the service provider, and Register adds its registrations alongside the
        // ones made through builder.Services below.
        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
        builder.Host.ConfigureContainer<ContainerBuilder>(Register);
        // Adaptive sampling is turned off. The AppInsightsSampling section bound next configures
        // the sampling that ConfigureAppInsights sets up, and with no such section the tests
        // expect no sampling processor in the chain.
        builder.Services.AddApplicationInsightsTelemetry(new ApplicationInsightsServiceOptions { EnableAdaptiveSampling = false });
        builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsightsSampling"));
        builder.Services.AddDataProtection();
        // Token is the only scheme and the default one, so every request goes through
        // TokenAuthenticationHandler. A request without a bearer header stays anonymous and is not
        // rejected at this step.
        builder.Services.AddAuthentication(TokenAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, TokenAuthenticationHandler>(TokenAuthenticationHandler.SchemeName, null);
        // Any endpoint that asks for authorization without naming a policy needs a user
        // authenticated by the token scheme. An anonymous call then gets 401, as FoundationTests
        // checks on /ui-api/setup.
        builder.Services.AddAuthorization(a =>
            a.DefaultPolicy = new AuthorizationPolicyBuilder(TokenAuthenticationHandler.SchemeName).RequireAuthenticatedUser().Build());
        // The UI formatter is inserted at index 0, so it is offered each response before the
        // Newtonsoft JSON formatter.
        builder.Services.AddControllers().AddNewtonsoftJson().AddMvcOptions(a => a.OutputFormatters.Insert(0, UiRequestJsonOutputFormatter.Default));
        builder.Services.AddHostedService<StartupServicesHostedService>();

        var app = builder.Build();
        // This is set right after Build, because the logger factory exists only once the host is
        // built, and before Run, so code that logs through ApplicationLog during start has a
        // logger.
        ApplicationLog.Logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Application");
        app.ConfigureAppInsights();
        // Authentication runs before the UI and user context middleware so they see the signed-in
        // user, and authorization comes after routing so the endpoint's requirements are known.
        app.UseAuthentication();
        app.UseRouting();
        app.UseUi();
        app.UseMiddleware<UserContextMiddleware>();
        app.UseAuthorization();
        app.MapControllers();
        app.Run();
    }

    private static void Register(ContainerBuilder builder)
    {
        // The database folder is Documents under the full path of the DataDir setting. If DataDir
        // is missing, Path.GetFullPath throws when the database is first resolved.
        builder.Register(c => new DocumentDatabase(Path.Combine(Path.GetFullPath(c.Resolve<IConfiguration>()["DataDir"]!), "Documents")))
            .SingleInstance();
        builder.RegisterType<GlobalAppSettings>().SingleInstance();
        // This is not a single instance: each resolution takes a fresh snapshot, so a component
        // resolved later sees settings committed in between.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterModule<LicensingModule>();
        builder.RegisterModule<LicenseServicesModule>();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterPrimaryTeams();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();

        builder.RegisterType<CloudWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<DocumentDbWebCatApiKeyProvider>().SingleInstance();
        // The provider is chosen each time the interface is resolved. With multitenancy enabled it
        // is the cloud provider, which follows the global settings; otherwise it is the document
        // database one. Each provider is itself a single instance.
        builder.Register<IWebCatApiKeyProvider>(c => c.Resolve<IMultitenancySettings>().Enabled
            ? c.Resolve<CloudWebCatApiKeyProvider>()
            : c.Resolve<DocumentDbWebCatApiKeyProvider>());

        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        // Registered as itself and as its interface, and both resolve to the same single instance.
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<UserContextAccessor>().AsImplementedInterfaces().SingleInstance();
        // TeamDatabase is also exposed as an observable of TeamSaved, so subscribers share the
        // instance that saves teams.
        builder.RegisterType<TeamDatabase>().AsSelf().As<IObservable<TeamSaved>>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        // The operating system decides this once: Windows gets the system finder, and other
        // systems get the finder that reads WindowsAccounts.json in the data folder.
        builder.RegisterType(OperatingSystem.IsWindows() ? typeof(WindowsUserFinder) : typeof(FileWindowsUserFinder)).As<IWindowsUserFinder>()
            .SingleInstance();
        // These types are resolvable only by their concrete class, each as a single instance.
        foreach (var type in new[]
                 {
                     typeof(DocumentVersionTokenProvider), typeof(ServerRoleDatabase), typeof(LeaveService), typeof(LeaveTypeDatabase),
                     typeof(AnnualLeaveDatabase), typeof(NotificationService), typeof(TagCombinationListDatabase),
                     typeof(AssignmentUpdaterFactory), typeof(ScreenshotsDiagnosticsService), typeof(PasswordHasher), typeof(TokenGenerator),
                     typeof(TeamMembersChecker), typeof(VisibleUsersChecker), typeof(ErrorHelper), typeof(RequestTypeCache),
                 })
        {
            builder.RegisterType(type).SingleInstance();
        }
    }
}
