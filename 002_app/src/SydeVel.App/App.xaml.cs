using System.Windows;
using SydeVel.App.Controls;
using SydeVel.App.Localization;
using SydeVel.App.Services;

namespace SydeVel.App;

/// <summary>Start-up: app settings, strings, typed slider values, then the main window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var app = AppSettings.Load();
        Loc.Instance.Load(app.Language);
        NumberEditor.TypingEnabled = app.TypeValues;
        MainWindow = new MainWindow(app);
        MainWindow.Show();
    }
}
