/*
 * The program's start: initialises the database on the default connection string, builds the
 * services, loads the saved engines and task routings into AIEngineManager (AISettingsViewModel's
 * constructor does that), and shows MainWindow bound to MainViewModel.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using NovelistAI.App.ViewModels;
using NovelistAI.Data;

namespace NovelistAI.App;

public partial class App : Application
{
    public static IServiceProvider Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var connectionString = DatabaseInitializer.GetDefaultConnectionString();
        new DatabaseInitializer(connectionString).Initialize();
        Services = ServiceRegistration.BuildServices(connectionString);
        Services.GetRequiredService<AISettingsViewModel>();

        MainWindow = new MainWindow { DataContext = Services.GetRequiredService<MainViewModel>() };
        MainWindow.Show();
    }
}
