/*
 * Starts the program. A normal start shows the login window first, which itself decides between
 * first-run setup and login, and then opens the main window with the opened data set. With the
 * switch --selbsttest [Ordner] the built-in self-test runs instead and nothing else; it ends the
 * application itself with its exit code.
 */
using System.IO;
using System.Windows;
using PflegeApp.Dienste;
using PflegeApp.Fenster;

namespace PflegeApp;

/// <summary>Der Programmstart: Anmeldung, dann Hauptfenster – oder der Selbsttest.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The login window is the first window; closing it must not end the application.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        if (e.Args.Length > 0 && e.Args[0] == "--selbsttest")
        {
            string ordner = e.Args.Length > 1
                ? e.Args[1]
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PflegeApp", "Testdaten");
            Selbsttest.Starten(this, ordner);
            return;
        }

        var anmeldung = new AnmeldeFenster();
        if (anmeldung.ShowDialog() != true || anmeldung.Daten == null)
        {
            Shutdown();
            return;
        }
        var fenster = new MainWindow(anmeldung.Daten, anmeldung.Meldung);
        MainWindow = fenster;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        fenster.Show();
    }
}
