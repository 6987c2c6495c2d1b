using Autofac;
using DeepL.NativeMessagingHost.Common;

namespace DeepL.NativeMessagingHost;

/// <summary>
/// Started by the browser: builds the container and runs the host until standard input ends or
/// Ctrl+C.
/// </summary>
internal static class Program
{
    public static void Main(string[] args)
    {
        ContainerBuilder builder = new();
        builder.RegisterAssemblyTypes(typeof(Program).Assembly).AssignableTo<IContainerInstance>()
            .AsImplementedInterfaces().AsSelf().SingleInstance();
        // HostToAppCommunication disposes its senders and receivers itself.
        builder.RegisterAssemblyTypes(typeof(Program).Assembly).AssignableTo<ITransient>()
            .AsImplementedInterfaces().AsSelf().InstancePerDependency().ExternallyOwned();
        // Not disposed at exit: HostToAppCommunication's task may not have run yet when Run ends,
        // and a task that has not completed cannot be disposed.
        INmHost nmHost = builder.Build().Resolve<INmHost>();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            nmHost.Stop();
        };
        nmHost.Run(args);
    }
}
