/*
 * Keeps a user's tasks, favourite projects, pomodoro history and settings in one JSON file, which
 * Load reads and validates before use. All state lives in a private State object guarded by gate.
 * Readers get array snapshots, and every mutation goes through Change, which edits a copy, writes
 * it to disk and only then swaps it in. The validators Text, Minutes, NormalizeFolder and
 * Executable are shared with the other partial files. PollDue stamps due tasks as notified so that
 * each is returned at most once.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed partial class ProductivityWorkspace
{
    /// <summary>
    /// MaxOutputCharacters is 65,536. Validate also enforces the task, project and history limits
    /// on load.
    /// </summary>
    public const int MaxTasks = 500, MaxProjects = 50, MaxHistory = 300, MaxOutputCharacters = 64 * 1024;
    /// <summary>
    /// 2 MiB. Larger files are refused before being read.
    /// </summary>
    private const long MaxFileBytes = 2L * 1024 * 1024;
    private readonly object gate = new();
    private readonly string path;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Replaced as a whole by Change and never mutated in place, so a reference read under gate
    /// stays consistent.
    /// </summary>
    private State state;

    private sealed class State
    {
        /// <summary>
        /// JsonRequired makes deserialization fail when a property is absent, and Load reports that
        /// as an invalid file.
        /// </summary>
        [JsonRequired] public int Version { get; set; } = 1;
        [JsonRequired] public List<ProductivityTask> Tasks { get; set; } = new();
        [JsonRequired] public List<ProductivityProject> Projects { get; set; } = new();
        [JsonRequired] public List<PomodoroEntry> History { get; set; } = new();
        [JsonRequired] public int FocusMinutes { get; set; } = 25;
        [JsonRequired] public int BreakMinutes { get; set; } = 5;
        public string? IdeExecutable { get; set; }
        public string? TerminalExecutable { get; set; }
        /// <summary>
        /// The lists are copied but their records are shared, since changes replace records rather
        /// than alter them. Version keeps its default of 1, the only value Validate accepts.
        /// </summary>
        public State Copy() => new()
        {
            Tasks = new(Tasks), Projects = new(Projects), History = new(History),
            FocusMinutes = FocusMinutes, BreakMinutes = BreakMinutes, IdeExecutable = IdeExecutable, TerminalExecutable = TerminalExecutable
        };
    }

    private ProductivityWorkspace(string path, Func<DateTimeOffset> clock, State state)
    {
        this.path = path; this.clock = clock; this.state = state;
    }

    public static ProductivityWorkspace Load(string? path = null, Func<DateTimeOffset>? clock = null)
    {
        // Defaults to productivity.json under the local application data folder. A missing file
        // yields default state, and nothing is written until the first change or Save.
        path = Path.GetFullPath(path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraRio", "productivity.json"));
        var state = new State();
        if (File.Exists(path))
        {
            // An oversized or invalid file is left untouched and loading fails, rather than the
            // file being overwritten with defaults.
            if (new FileInfo(path).Length > MaxFileBytes) throw new InvalidDataException("Le fichier de productivité dépasse la limite autorisée ; il a été conservé.");
            try
            {
                state = JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? throw new InvalidDataException("Fichier vide.");
                Validate(state);
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidDataException or NullReferenceException)
            {
                // Only the exception type is traced, not its message.
                System.Diagnostics.Trace.TraceError("ProductivityWorkspace.Load: {0}", ex.GetType().Name);
                throw new InvalidDataException("Le fichier de productivité est invalide ; il a été conservé. Corrigez ou déplacez-le avant de réessayer.", ex);
            }
        }
        return new(path, clock ?? (() => DateTimeOffset.Now), state);
    }

    private static string Text(string value, int max, string field)
    {
        // Length is checked before trimming. For example, "  ab  " passes as 6 characters and
        // returns "ab".
        if (string.IsNullOrWhiteSpace(value) || value.Length > max || value.Any(char.IsControl))
            throw new ArgumentException($"{field} : saisissez entre 1 et {max} caractères, sans caractères de contrôle.");
        return value.Trim();
    }
    private static void Minutes(int value) { if (value is < 1 or > 180) throw new ArgumentOutOfRangeException(nameof(value), "La durée doit être comprise entre 1 et 180 minutes."); }
    public static string NormalizeFolder(string folder, bool requireExists = true)
    {
        // Relative paths are refused. Trimming the trailing separator makes C:\Work\ and C:\Work
        // compare equal, while a root such as C:\ keeps its separator.
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder) || folder.Any(char.IsControl)) throw new ArgumentException("Choisissez un chemin de dossier absolu.");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (requireExists && !Directory.Exists(full)) throw new DirectoryNotFoundException("Le dossier du projet n'existe plus.");
        return full;
    }
    private static string Executable(string executable, bool requireExists)
    {
        // Only the shape of the path is checked here. requireExists adds a check that the file is
        // present.
        if (string.IsNullOrWhiteSpace(executable) || !Path.IsPathFullyQualified(executable) || executable.Any(char.IsControl) || !string.Equals(Path.GetExtension(executable), ".exe", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Choisissez un exécutable .exe avec un chemin absolu.");
        var full = Path.GetFullPath(executable);
        if (requireExists && !File.Exists(full)) throw new FileNotFoundException("L'exécutable choisi n'existe plus.");
        return full;
    }
    private static void Validate(State s)
    {
        if (s.Version != 1 || s.Tasks is null || s.Projects is null || s.History is null || s.Tasks.Count > MaxTasks || s.Projects.Count > MaxProjects || s.History.Count > MaxHistory) throw new InvalidDataException("Version ou taille de fichier invalide.");
        Minutes(s.FocusMinutes); Minutes(s.BreakMinutes);
        var ids = new HashSet<Guid>();
        // A stored title must equal its trimmed form, and NotifiedAt is allowed only when DueAt is
        // set. Ids must be unique within each list, so the set is cleared between lists.
        foreach (var t in s.Tasks) if (t is null || t.Id == Guid.Empty || !ids.Add(t.Id) || Text(t.Title, 240, "Tâche") != t.Title || (t.NotifiedAt is not null && t.DueAt is null)) throw new InvalidDataException("Tâche invalide.");
        ids.Clear(); var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Folders are normalized without requiring that they exist, so a moved project still
        // loads. Two spellings of one folder that differ only in case or a trailing separator are
        // rejected.
        foreach (var p in s.Projects) if (p is null || p.Id == Guid.Empty || !ids.Add(p.Id) || Text(p.Name, 100, "Projet") != p.Name || !folders.Add(NormalizeFolder(p.Folder, false))) throw new InvalidDataException("Projet invalide.");
        ids.Clear();
        // Minutes runs only for entries that passed the other tests. It throws
        // ArgumentOutOfRangeException, which Load also catches as an ArgumentException.
        foreach (var e in s.History) if (e is null || e.Id == Guid.Empty || !ids.Add(e.Id) || e.EndedAt < e.StartedAt) throw new InvalidDataException("Historique invalide."); else Minutes(e.Minutes);
        if (s.IdeExecutable is not null) Executable(s.IdeExecutable, false);
        if (s.TerminalExecutable is not null) Executable(s.TerminalExecutable, false);
    }

    private void Change(Action<State> change)
    {
        // If change or Persist throws, state keeps its old value, so memory never runs ahead of
        // the file.
        lock (gate) { var copy = state.Copy(); change(copy); Persist(copy); state = copy; }
    }
    /// <summary>
    /// Writes the current state unchanged, for example to recreate a deleted file.
    /// </summary>
    public void Save() { lock (gate) Persist(state); }
    private void Persist(State s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        // The text is written to a .tmp file first and then moved over the target, so the existing
        // file is replaced in one step rather than rewritten in place.
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaryPath, path, true);
    }

    private static readonly object sharedGate = new();
    private static ProductivityWorkspace? shared;
    /// <summary>
    /// Loaded on first access. If Load throws, shared stays null and the next access tries again.
    /// </summary>
    public static ProductivityWorkspace Shared { get { lock (sharedGate) return shared ??= Load(); } }
    public string StoragePath => path;
    /// <summary>
    /// Returns a copy, so callers can enumerate while other threads change the workspace.
    /// </summary>
    public IReadOnlyList<ProductivityTask> Tasks { get { lock (gate) return state.Tasks.ToArray(); } }
    public IReadOnlyList<ProductivityProject> Projects { get { lock (gate) return state.Projects.ToArray(); } }
    public IReadOnlyList<PomodoroEntry> History { get { lock (gate) return state.History.ToArray(); } }
    public int FocusMinutes { get { lock (gate) return state.FocusMinutes; } }
    public int BreakMinutes { get { lock (gate) return state.BreakMinutes; } }
    public string? IdeExecutable { get { lock (gate) return state.IdeExecutable; } }
    public string? TerminalExecutable { get { lock (gate) return state.TerminalExecutable; } }
    // Tâches
    public ProductivityTask AddTask(string title, DateTimeOffset? dueAt = null)
    {
        // The title is validated outside the lock, because only the count check needs current
        // state.
        var task = new ProductivityTask(Guid.NewGuid(), Text(title, 240, "Tâche"), dueAt, false, null);
        Change(s => { if (s.Tasks.Count >= MaxTasks) throw new InvalidOperationException("Limite de 500 tâches atteinte."); s.Tasks.Add(task); });
        return task;
    }
    /// <summary>
    /// The record is replaced by a copy that keeps NotifiedAt, so completing and then reopening a
    /// task does not notify it again.
    /// </summary>
    public void SetTaskCompleted(Guid id, bool completed) => Change(s => { int i = s.Tasks.FindIndex(t => t.Id == id); if (i < 0) throw new ArgumentException("Tâche introuvable."); s.Tasks[i] = s.Tasks[i] with { Completed = completed }; });
    public void DeleteTask(Guid id) => Change(s => { if (s.Tasks.RemoveAll(t => t.Id == id) == 0) throw new ArgumentException("Tâche introuvable."); });
    public IReadOnlyList<ProductivityTask> PollDue(DateTimeOffset now)
    {
        lock (gate)
        {
            // A null DueAt compares false, so tasks without a due date are never returned. For
            // example, a task due at 09:00 that is neither completed nor notified is returned when
            // polled at 09:05 and stamped with NotifiedAt 09:05.
            var due = state.Tasks.Where(t => !t.Completed && t.NotifiedAt is null && t.DueAt <= now).ToArray();
            if (due.Length == 0) return due;
            var ids = due.Select(t => t.Id).ToHashSet();
            // Change takes gate again, which the reentrant lock allows. Holding gate across both
            // selection and marking keeps two concurrent polls from returning the same task.
            Change(s => s.Tasks = s.Tasks.Select(t => ids.Contains(t.Id) ? t with { NotifiedAt = now } : t).ToList());
            return due;
        }
    }
}
