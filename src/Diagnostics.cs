/*
 * Sends Trace output to an append-only log file named after the current day, and reports unhandled
 * exceptions from three sources (the UI dispatcher, unobserved tasks and the app domain) through
 * the shared Log helper. Initialize has to run before Attach or Fatal, or their entries never
 * reach the file.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

/// <summary>Journal quotidien de LanraRio et erreurs non gérées.</summary>
static class Diagnostics
{
    /// <summary>
    /// Stops repeated errors from opening one message box on top of another. Only the dispatcher
    /// handler reads and writes it, so it is only touched on the UI thread.
    /// </summary>
    static bool showingError;

    /// <summary>Envoie la sortie <see cref="Trace"/> dans le journal du jour ; un échec n'empêche pas le démarrage.</summary>
    public static void Initialize()
    {
        try
        {
            Directory.CreateDirectory(AppInfo.LogsDirectory);
            var path = Path.Combine(AppInfo.LogsDirectory, $"LanraRio-{DateTime.Now:yyyy-MM-dd}.log");
            // Append keeps the entries already written for that day. ReadWrite sharing lets
            // another process open the same file while this writer keeps it open.
            var writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            Trace.Listeners.Add(new TextWriterTraceListener(writer) { TraceOutputOptions = TraceOptions.DateTime });
            // With AutoFlush, each entry is written out at once, so a crash right after it does
            // not lose buffered lines.
            Trace.AutoFlush = true;
            Trace.TraceInformation("LanraRio {0} démarre.", AppInfo.Version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Trace.TraceWarning("Journal local indisponible : " + ex.Message);
        }
    }

    public static void Attach(Application app)
    {
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log("interface", e.Exception);
            // Marking the exception handled keeps the application running instead of letting WPF
            // shut it down.
            e.Handled = true;
            // Une erreur répétée (minuterie) ne doit pas empiler les fenêtres d'erreur.
            if (showingError) return;
            showingError = true;
            try { MessageBox.Show("Une erreur inattendue s’est produite ; LanraRio continue.\n\n" + e.Exception.Message + "\n\nDétails dans le journal : " + AppInfo.LogsDirectory, "LanraRio", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { showingError = false; }
        };
        // SetObserved marks the task's exception as seen once it has been logged.
        TaskScheduler.UnobservedTaskException += (_, e) => { Log("tâche", e.Exception); e.SetObserved(); };
        // This event cannot stop the process from ending, so the entry only records whether
        // termination follows.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log(e.IsTerminating ? "domaine, fin du programme" : "domaine", e.ExceptionObject);
    }

    public static void Fatal(Exception ex)
    {
        Log("fatale", ex);
        MessageBox.Show("LanraRio a rencontré une erreur et doit se fermer.\n\n" + ex.Message + "\n\nDétails dans le journal : " + AppInfo.LogsDirectory, "LanraRio", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    static void Log(string source, object error) => Trace.TraceError("Erreur non gérée ({0}) : {1}", source, error);
}
