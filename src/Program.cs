/*
 * Allows only one running instance. The named mutex is held until Main returns, so a second launch
 * exits at once; otherwise the island window runs as the main window, with failures passed to
 * Diagnostics.Fatal.
 */
using System.Windows;

static class Program
{
    [STAThread]
    static void Main()
    {
        using var mutex = new Mutex(true, "LanraRio_Single", out bool created);
        if (!created) return;

        Diagnostics.Initialize();
        try
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Diagnostics.Attach(app);
            var window = new IslandWindow();
            app.MainWindow = window;
            window.Show();
            app.Run();
        }
        catch (Exception ex)
        {
            Diagnostics.Fatal(ex);
        }
    }
}
