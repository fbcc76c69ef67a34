/*
 * Runs a borderless, transparent island window that collapses to a pill showing compact text and
 * expands into tabbed pages: home widgets, timer, clipboard, apps, weather, calendar and activity
 * modes. Two dispatcher timers drive it. A 33 ms Tick handles hover, sizing animation and header
 * visibility. A one-second Slow loop polls power, CPU/RAM, the clipboard, the media session, the
 * timer, the activity mode, weather and the calendar. Apply reapplies theme and tabs from
 * Settings.Current and then calls BuildBody, which reuses cached panels. The page, the pin state,
 * the timer fields and notificationUntil are shared between these paths.
 */
using System.Diagnostics;
using System.Globalization;
using System; using System.Collections.Generic; using System.Linq; using System.Threading; using System.Threading.Tasks;
using System.IO; using System.Net.Http; using System.Runtime.InteropServices;
using System.Windows; using System.Windows.Interop; using System.Windows.Media; using System.Windows.Media.Animation; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Threading;
using System.Windows.Automation; using System.Windows.Controls.Primitives; using System.Windows.Media.Imaging;
using Windows.Media.Control;
using Microsoft.Win32;
namespace LanraRio;
public class IslandWindow:Window{
    /// <summary>
    /// Ink is the fallback background when the Background setting does not parse. PanelTop and
    /// PanelBottom are the vertical gradient used for home-page cards.
    /// </summary>
    static readonly Color Ink=Color.FromRgb(8,10,13),PanelTop=Color.FromArgb(238,18,21,26),PanelBottom=Color.FromArgb(244,11,13,16);
    const string IconFont="Segoe MDL2 Assets",UiFont="Segoe UI Variable Text, Segoe UI";
    /// <summary>
    /// S is read again on every access, so code here always sees whatever object Settings.Current
    /// currently holds.
    /// </summary>
    static Settings S=>Settings.Current;
    /// <summary>
    /// Set in the constructor and reset to null in the Closed handler.
    /// </summary>
    public static IslandWindow Instance;
    private SettingsWindow settingsWindow;
    private CommandPalette commandPalette;
    /// <summary>
    /// Pinning also shows and activates the window. Unpinning sets suppressHoverUntilExit so a
    /// cursor still hovering does not keep it expanded; the window can only grow on hover again
    /// after the cursor leaves. Tick is called directly so the resize animation starts without
    /// waiting for the next 33 ms tick.
    /// </summary>
    private readonly List<Window> toolWindows=[];public void ToggleExpanded(){pinned=!pinned;if(pinned){Show();Activate();}else{suppressHoverUntilExit=true;Keyboard.ClearFocus();}Tick(null,EventArgs.Empty);}
    // --- controles & widgets ---
    Border root=new();readonly Border halo=new(){BorderThickness=new Thickness(1),IsHitTestVisible=false};
    /// <summary>
    /// body.Columns is recomputed on every BuildBody. forecastCards holds one row of hourly weather
    /// cards, filled by the weather refresh.
    /// </summary>
    UniformGrid body=new(){Columns=3,VerticalAlignment=VerticalAlignment.Top};readonly UniformGrid forecastCards=new(){Rows=1,Margin=new Thickness(0,12,0,3)};
    Grid header=new();
    StackPanel brand=new(),toastContent=new();
    TextBlock brandName=new(),notificationTitle=new();
    TextBlock clock=new(),mini=new(),toast=new(),battery=new(),title=new(),artist=new(),cpu=new(),ram=new(),timerLbl=new(),timerStatus=new(),clipboardCount=new(),weatherCity=new(),weatherTemperature=new(),weatherDetails=new(),weatherStatus=new(),weatherIcon=new();
    TextBlock weatherForecast=new(){Foreground=Brushes.LightGray,FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0)};
    Button playBtn=new(),settingsButton=new(),timerToggleButton=new(),weatherRefresh=new();
    double timerDuration;
    Border artworkFrame=new();
    TextBox notes=new();
    ListBox clipList=new();
    readonly List<Button> mediaButtons=[];
    Border mediaPanel,statsPanel,notesPanel,timerPanel,clipboardPanel,weatherPanel;
    ScrollViewer bodyScroll=new();
    /// <summary>
    /// Starts at -1 so the first BuildBody always counts as a page change and scrolls to the top.
    /// </summary>
    int displayedPage=-1;
    /// <summary>
    /// Zero-based page indexes for the clipboard list (six per page) and the app grid (eight per
    /// page). Both are clamped whenever those views refresh, so Previous/Next can overshoot safely.
    /// </summary>
    int clipboardPage,appsPage;
    readonly PlaybackWaveform waveform=new(){Height=18,Margin=new Thickness(0,7,0,0),IsHitTestVisible=false};
    readonly TimerRing timerRing=new(){Width=54,Height=54};
    TextBlock clipboardEmpty=new(),clipboardPageLabel=new();
    /// <summary>
    /// Notify sets this to a future time and Tick shows the notification until then. Assigning
    /// DateTime.MinValue dismisses the current one.
    /// </summary>
    DateTime notificationUntil;
    List<string> clips=[];
    /// <summary>
    /// lastClip stops the same clipboard text from being re-added every second. clipInit stays
    /// false until one Slow pass completes, so existing clipboard text and the initial power state
    /// raise no notification. lastTitle detects track changes, and mediaMini holds the compact
    /// media text.
    /// </summary>
    string lastClip;bool clipInit,lastAC;string lastTitle="",mediaMini="";
    StackPanel tabs=new(){Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};
    ProgressBar cpuBar=new(),ramBar=new();
    PerformanceCounter cpuC;GlobalSystemMediaTransportControlsSessionManager mgr;
    /// <summary>
    /// notesSaveTimer is created lazily on the first edit. notesDirty tells SaveNotes whether
    /// anything is left to write.
    /// </summary>
    DispatcherTimer notesSaveTimer;bool notesDirty;
    /// <summary>
    /// refreshTimer drives Slow once per second. interactionTimer drives Tick about thirty times
    /// per second.
    /// </summary>
    readonly DispatcherTimer refreshTimer=new(){Interval=TimeSpan.FromSeconds(1)},interactionTimer=new(){Interval=TimeSpan.FromMilliseconds(33)};
    /// <summary>
    /// display is the monitor used for placement and clamping. effectiveMonitorDevice caches the
    /// last resolved device so UpdateActivity repositions the window only when the resolution
    /// changes.
    /// </summary>
    DesktopIntegration desktop;DisplayMonitor display=DesktopPlacement.Selected(Settings.Current.MonitorDevice);string effectiveMonitorDevice="";
    Image albumArt=new(){Width=44,Height=44,Stretch=Stretch.UniformToFill,Visibility=Visibility.Collapsed};
    /// <summary>
    /// updatingMediaPosition marks slider changes made by the media poll so they are not sent back
    /// as seeks. seeking blocks overlapping seek requests. artworkTrack is the title+artist key of
    /// the loaded artwork.
    /// </summary>
    Slider mediaPosition=new(){Minimum=0,Maximum=1,IsEnabled=false,Height=18,Visibility=Visibility.Collapsed};TextBlock mediaTime=new(){Foreground=Brushes.LightGray,FontSize=10,Visibility=Visibility.Collapsed};bool updatingMediaPosition,seeking;string artworkTrack="";string weatherMini="";
    readonly WeatherService weatherService;
    readonly IGoogleCalendarService calendarService;
    readonly CalendarCompanion calendarCompanion;
    readonly ActivityModeController activityModes;
    /// <summary>
    /// fpsSummary and gpuSnapshot are only filled in Gaming mode and are cleared to null otherwise.
    /// </summary>
    readonly IFpsSource fpsSource;readonly IGpuTelemetrySource gpuTelemetry;readonly FpsHistoryTracker fpsHistory=new();FpsWindowSummary fpsSummary;GpuTelemetry gpuSnapshot;
    /// <summary>
    /// pollProductivity is true only when no activity source was injected. productivityErrorShown
    /// stops reminder polling after the first load failure, so its warning appears once.
    /// </summary>
    readonly IGamingOverlay gamingOverlay;readonly bool pollProductivity;bool productivityErrorShown;
    readonly FpsChart fpsChart=new(){Height=44,Margin=new Thickness(0,6,0,0)};
    /// <summary>
    /// Null means the reading is unavailable. The status texts and the overlay then show a dash
    /// instead of a percentage.
    /// </summary>
    double? cpuUsage,ramUsage;
    FpsReading fpsReading=new(null,"Lancez RTSS avec MSI Afterburner pour mesurer les FPS du jeu.");
    readonly TextBlock fpsDetails=new(){TextWrapping=TextWrapping.Wrap,FontSize=10,Margin=new Thickness(0,4,0,0)},fpsValue=new(),activityTitle=new(),activityDetails=new(),gamingStats=new(),developerTimer=new();
    readonly TextBlock telemetryDetails=new(){TextWrapping=TextWrapping.Wrap,FontSize=10,Margin=new Thickness(0,6,0,0)},overlayDetails=new(){TextWrapping=TextWrapping.Wrap,FontSize=10,Margin=new Thickness(0,6,0,0)};
    readonly DispatcherTimer activityTimer=new(){Interval=TimeSpan.FromSeconds(1)};
    /// <summary>
    /// Cancelled in the Closed handler, which aborts any weather request still in flight.
    /// </summary>
    readonly CancellationTokenSource weatherCancellation=new();
    /// <summary>
    /// requestedWeatherCity is compared with the current setting to detect a city change.
    /// nextWeatherRefresh is in UTC and throttles fetches.
    /// </summary>
    WeatherLocation requestedWeatherCity;bool weatherLoading;DateTime nextWeatherRefresh;
    /// <summary>
    /// refreshInProgress stops Slow runs from overlapping when media awaits take longer than a
    /// second. closed lets async continuations stop touching the UI once the window has closed.
    /// </summary>
    GoogleCalendarView calendarView;bool refreshInProgress,closed;
    Brush acc=new SolidColorBrush(Color.FromRgb(22,140,255));Color accentColor=Color.FromRgb(22,140,255);
    /// <summary>
    /// targetW/targetH are the last animation targets, so Tick only starts a new animation when the
    /// target really changes.
    /// </summary>
    double targetW,targetH;bool pinned,dragging,miniVisible=true,suppressHoverUntilExit;
    int page;bool toastVisible,notificationBorderActive;
    /// <summary>
    /// While running (tRun), tEnd is authoritative and tLeft is recomputed from it on each
    /// TimerTick. While paused, tLeft alone holds the remaining time.
    /// </summary>
    TimeSpan tLeft;bool tRun;DateTime tEnd;
    /// <summary>
    /// Every dependency is optional. Without an injected activity source the window uses a Windows
    /// activity source polled every 750 ms, RTSS-based game detection gated on the auto-detection
    /// setting and a fullscreen foreground, GPU telemetry, and local reminder polling. With an
    /// injected source, GPU telemetry and reminder polling are off.
    /// </summary>
    public IslandWindow(WeatherService weatherService=null,IGoogleCalendarService calendarService=null,IActivitySource activitySource=null,IFpsSource fpsSource=null,IGamingOverlay gamingOverlay=null){
        this.weatherService=weatherService??new WeatherService();
        pollProductivity=activitySource==null;
        this.calendarService=calendarService??GoogleCalendarService.Shared;
        calendarCompanion=new CalendarCompanion(this.calendarService);
        this.fpsSource=fpsSource??new RtssFpsSource();
        activityModes=activitySource==null?new ActivityModeController(
            new WindowsActivitySource(),TimeSpan.FromMilliseconds(750),
            isMeasuredGame:GameRecognition.MeasuredByRtss(this.fpsSource,_=>S.RtssAutoDetection&&IsFullscreenApp()))
            :new ActivityModeController(activitySource);
        gpuTelemetry=activitySource==null?new MahmGpuTelemetrySource():null;
        this.gamingOverlay=gamingOverlay??new RtssGamingOverlay();
        UiTheme.Apply(this);Instance=this;
        // The window starts at the collapsed size, centred on the primary screen.
        // SourceInitialized moves it to the chosen monitor once the handle exists.
        WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;ShowInTaskbar=false;ResizeMode=ResizeMode.NoResize;ShowActivated=false;Width=S.CollapsedW;Height=S.CollapsedH;Top=S.TopOffset;targetW=Width;targetH=Height;Left=(SystemParameters.PrimaryScreenWidth-Width)/2;
        // The extra NextValue call primes the counter so later reads in Slow return a real rate.
        // If construction fails, the counter stays null and the CPU is shown as unavailable.
        try{cpuC=new("Processor","% Processor Time","_Total");cpuC.NextValue();}catch(Exception ex){cpuC?.Dispose();cpuC=null;Trace.TraceWarning("Compteur CPU indisponible : "+ex.Message);}
        // BuildUI must run first, because Apply styles the header controls and BuildBody places
        // the panels that BuildUI prepares.
        BuildUI();Apply();
        activityTimer.Tick+=(_,_)=>UpdateActivity();activityTimer.Start();
        // On load the first Slow pass runs at once. Index -20 with bit 128 adds the tool-window
        // extended style, which keeps the window out of Alt+Tab. Until the media session manager
        // arrives asynchronously, mgr is null and the media widget reads "no media".
        Loaded+=async(_,_)=>{Slow();var hw=new WindowInteropHelper(this).Handle;Native.SetWindowLong(hw,-20,Native.GetWindowLong(hw,-20)|128);try{mgr=await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();}catch(Exception ex){Trace.TraceWarning("Contrôle multimédia indisponible : "+ex.Message);}};
        // DesktopIntegration needs the window handle, so it is created here. Its monitor-change
        // callback re-resolves the display, clears the weather throttle so the next refresh
        // fetches at once, and repositions the window.
        SourceInitialized+=(_,_)=>{desktop=new DesktopIntegration(this,ToggleExpanded,OpenSettings,()=>{display=DesktopPlacement.Selected(EffectiveMonitorDevice());nextWeatherRefresh=DateTime.MinValue;PlaceWindow();},()=>Application.Current.Shutdown(),OpenCommands);desktop.UpdateShortcut(S.GlobalShortcut);PlaceWindow();};
        SizeChanged+=(_,_)=>PlaceWindow();
        // Escape has the same effect as unpinning through ToggleExpanded, including hover
        // suppression. Ctrl+K opens the command palette.
        PreviewKeyDown+=(_,e)=>{if(e.Key==Key.Escape){pinned=false;suppressHoverUntilExit=true;Keyboard.ClearFocus();e.Handled=true;} if(e.Key==Key.K&&Keyboard.Modifiers.HasFlag(ModifierKeys.Control)){OpenCommands();e.Handled=true;}};
        interactionTimer.Tick+=Tick;interactionTimer.Start();
        // closed is set first so pending async work sees it. Tool windows are closed over a
        // ToArray copy because each Close fires a handler that removes that window from
        // toolWindows.
        Closed+=(_,_)=>{closed=true;weatherCancellation.Cancel();interactionTimer.Stop();activityTimer.Stop();this.gamingOverlay.Dispose();calendarCompanion.Dispose();desktop?.Dispose();refreshTimer.Stop();notesSaveTimer?.Stop();cpuC?.Dispose();settingsWindow?.Close();commandPalette?.Close();foreach(var window in toolWindows.ToArray())window.Close();Instance=null;};refreshTimer.Tick+=(_,_)=>Slow();refreshTimer.Start();}
    /// <summary>
    /// Skipped during an Alt-drag so automatic placement does not fight DragMove.
    /// </summary>
    void PlaceWindow(){if(!dragging)DesktopPlacement.Place(this,display,S.HorizontalPosition,S.TopOffset);}
    /// <summary>
    /// A per-application profile matching the current target process wins when it names a non-empty
    /// monitor. Otherwise the global monitor setting applies.
    /// </summary>
    string EffectiveMonitorDevice()=>ApplicationProfileResolver.Find(S,activityModes.TargetProcessName)?.MonitorDevice is {Length:>0} monitor?monitor:S.MonitorDevice;
    /// <summary>
    /// Keeps a single settings window: a new one is created when none exists or the old one is not
    /// loaded, otherwise the existing one is restored and focused.
    /// </summary>
    public void OpenSettings(){if(settingsWindow==null||!settingsWindow.IsLoaded){settingsWindow=new(null,calendarService);settingsWindow.Closed+=(_,_)=>settingsWindow=null;settingsWindow.Show();}else{settingsWindow.WindowState=WindowState.Normal;settingsWindow.Activate();}}
    public void OpenCommands()
    {
        // Only one palette at a time: a loaded palette is just brought forward.
        if(commandPalette?.IsLoaded==true){commandPalette.Activate();return;}
        // Each command has a label, search keywords and an action. The list is built fresh each
        // time, so settings-driven entries reflect their current values.
        var commands=new List<IslandCommand>
        {
            new("Paramètres","configuration apparence",OpenSettings),
            new("Profils par application","gaming developer écran",()=>OpenTool(new ApplicationProfilesWindow())),
            new("Diagnostic des intégrations","google rtss erreur connexion",()=>OpenTool(new DiagnosticsWindow(calendarService))),
            new("Espace productivité et projets","tâches rappels pomodoro git build terminal développeur",OpenProductivity),
            new("Contrôles Windows","son volume micro batterie audio",()=>OpenTool(new QuickControlsWindow())),
            new("Concentration 25 minutes","minuteur focus",()=>StartFocus(25)),
            new("Concentration 50 minutes","minuteur focus",()=>StartFocus(50)),
            new("Ouvrir le calendrier","google agenda rendez-vous",()=>{if(!S.ShowCalendarTab){S.ShowCalendarTab=true;SaveSettings();}page=5;pinned=true;Apply();}),
            new("Ouvrir les notes","texte recherche",()=>{S.ShowNotes=true;SaveSettings();page=0;pinned=true;Apply();Activate();notes.Focus();}),
            new("Ouvrir les téléchargements","fichiers Windows",()=>Process.Start(new ProcessStartInfo("shell:Downloads"){UseShellExecute=true}))
        };
        // A foreach variable is new on each iteration, so each lambda captures its own mode name.
        foreach(var mode in new[]{"Auto","Normal","Gaming","Developer"})commands.Add(new("Mode "+mode,"profil activité",()=>{S.ActivityMode=mode;SaveSettings();Apply();}));
        // Iterates a snapshot of the app list, so editing it while the loop runs has no effect on
        // the commands built here.
        foreach(var app in S.Apps.ToArray())commands.Add(new("Lancer "+app.Name,"application raccourci",()=>Process.Start(new ProcessStartInfo(app.Path){UseShellExecute=true})));
        // A join command is offered only when the next event's link is recognised as a meeting
        // link.
        if(calendarCompanion.Next is{MeetingLink:var link} upcoming&&CalendarCompanion.IsMeetingLink(link))commands.Add(new("Rejoindre : "+upcoming.Title,"réunion meet teams zoom visioconférence",()=>Process.Start(new ProcessStartInfo(link){UseShellExecute=true})));
        // Each non-empty trimmed note line, up to 100 lines, becomes a command whose label is cut
        // to 100 characters. Running it opens the notes and selects the first ordinal match of
        // that trimmed line in the current text. If the line was edited away since, the notes just
        // open without a selection.
        foreach(var line in S.Notes.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Take(100))commands.Add(new("Note : "+line[..Math.Min(100,line.Length)],"bloc-notes",()=>{S.ShowNotes=true;page=0;pinned=true;Apply();Activate();notes.Focus();var index=notes.Text.IndexOf(line,StringComparison.Ordinal);if(index>=0){notes.Select(index,line.Length);notes.ScrollToLine(notes.GetLineIndexFromCharacterIndex(index));}}));
        // The palette is owned by the island. Its Closed handler clears the field so the next call
        // builds a new palette.
        commandPalette=new(commands){Owner=this};commandPalette.Closed+=(_,_)=>commandPalette=null;commandPalette.Show();commandPalette.Activate();
    }
    void OpenTool(Window window)
    {
        // Registered in toolWindows so the Closed handler can close it, and removed from that list
        // when the user closes it.
        window.Owner=this;toolWindows.Add(window);window.Closed+=(_,_)=>toolWindows.Remove(window);window.Show();window.Activate();
    }
    void OpenProductivity()
    {
        // Only one productivity window at a time. Its focus callback passes record false, so
        // sessions started there are not stored through RecordPomodoro here.
        if(toolWindows.OfType<ProductivityWindow>().FirstOrDefault() is {} existing){existing.Activate();return;}
        OpenTool(new ProductivityWindow(minutes=>TryStartFocus(minutes,false)));
    }
    /// <summary>
    /// Palette sessions are recorded in the productivity history when they complete.
    /// </summary>
    void StartFocus(int minutes)=>TryStartFocus(minutes,true);
    /// <summary>
    /// Returns false and shows a message if a session is running or paused with time left.
    /// Otherwise it starts the timer, shows the timer tab and pins the window.
    /// </summary>
    bool TryStartFocus(int minutes,bool record)
    {
        if(tRun||tLeft>TimeSpan.Zero){MessageBox.Show("Une session existe déjà. Terminez-la ou réinitialisez le minuteur avant d’en commencer une autre.","LanraRio");return false;}
        // Example: StartFocus(25) when idle sets tLeft to 25 minutes and timerDuration to 1500 s,
        // then ToggleTimer sets tEnd to now plus 25 minutes. The pending session is consumed by
        // TimerTick at completion or cleared by Reset.
        pendingFocusSession=record?(DateTimeOffset.Now,minutes):null;AddTimerMinutes(minutes);ToggleTimer();
        // The timer tab is switched on first, because Apply resets page 1 to 0 when that tab is
        // hidden.
        if(!S.ShowTimerTab){S.ShowTimerTab=true;SaveSettings();}
        page=1;pinned=true;Apply();
        return true;
    }
    (DateTimeOffset Started,int Minutes)? pendingFocusSession;
    /// <summary>
    /// Used both as the debounce tick handler and as the Closing flush. It stops the timer before
    /// doing anything, so it never fires twice for one edit burst.
    /// </summary>
    void SaveNotes(object sender,EventArgs e)
    {
        notesSaveTimer?.Stop();
        // If a save fails, notesDirty stays true, so the next edit or the Closing flush tries
        // again.
        if(!notesDirty)return;
        S.Notes=notes.Text;
        try{S.Save();notesDirty=false;}
        catch(Exception error){MessageBox.Show("Impossible d'enregistrer les notes :\n"+error.Message,"LanraRio",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
    /// <summary>
    /// Any exception from the conversion, such as a malformed colour string, yields the fallback.
    /// </summary>
    static Color ParseColor(string hex,Color fallback){try{return(Color)ColorConverter.ConvertFromString(hex);}catch{return fallback;}}
    static Brush Glass(byte a=40)=>new SolidColorBrush(Color.FromArgb(a,220,228,255));
    static Brush Surface(byte a=18)=>new SolidColorBrush(Color.FromArgb(a,220,228,255));
    /// <summary>
    /// Only records the text, category and deadline; Tick handles the display. A newer notification
    /// replaces the current one and restarts its duration. Nothing happens when notifications are
    /// off or in Gaming mode.
    /// </summary>
    public void Notify(string text,string category="LanraRio"){if(!S.NotifyEnabled||activityModes.Mode==ActivityMode.Gaming)return;toast.Text=text;notificationTitle.Text=category;notificationUntil=DateTime.Now.AddSeconds(S.NotifySeconds);}
    /// <summary>
    /// Builds the persistent chrome once. The header has five columns: brand, clock, a shared
    /// centre cell, settings and battery. The centre cell holds mini, toastContent and tabs, and
    /// Tick shows one of them at a time.
    /// </summary>
    void BuildUI(){
        var g=new Grid{Margin=new Thickness(10,1,10,1),ClipToBounds=true};
        g.RowDefinitions.Add(new(){Height=GridLength.Auto});g.RowDefinitions.Add(new());
        header.Height=26;header.Margin=new Thickness(2,0,2,0);header.VerticalAlignment=VerticalAlignment.Center;header.ColumnDefinitions.Add(new(){Width=GridLength.Auto});header.ColumnDefinitions.Add(new(){Width=GridLength.Auto});header.ColumnDefinitions.Add(new());header.ColumnDefinitions.Add(new(){Width=GridLength.Auto});header.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        brand=new(){Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,8,0)};
        brand.Children.Add(new System.Windows.Shapes.Path{Data=Geometry.Parse("M0,0 L5,0 9,5 13,0 18,0 12,8 18,16 13,16 9,11 5,16 0,16 6,8 Z"),Fill=new LinearGradientBrush(Color.FromRgb(93,209,255),Color.FromRgb(112,82,235),65),Width=14,Height=14,Stretch=Stretch.Uniform,VerticalAlignment=VerticalAlignment.Center});
        brandName=new(){Text="LanraRio",Foreground=Brushes.White,FontFamily=new FontFamily(UiFont),FontSize=11,FontWeight=FontWeights.SemiBold,Margin=new Thickness(7,0,0,0),VerticalAlignment=VerticalAlignment.Center};
        // Header texts share colour, alignment and font here. Their sizes are set in Apply from
        // TextScale.
        brand.Children.Add(brandName);header.Children.Add(brand);foreach(var t in new TextBlock[]{clock,mini,toast,battery,title,artist,cpu,ram,timerLbl}){t.Foreground=Brushes.White;t.VerticalAlignment=VerticalAlignment.Center;t.FontFamily=new FontFamily(UiFont);}clock.FontWeight=FontWeights.SemiBold;clock.Margin=new Thickness(5,0,0,0);battery.FontWeight=FontWeights.Medium;battery.Margin=new Thickness(0,0,5,0);clock.TextTrimming=mini.TextTrimming=toast.TextTrimming=battery.TextTrimming=TextTrimming.CharacterEllipsis;mini.HorizontalAlignment=toast.HorizontalAlignment=HorizontalAlignment.Center;mini.Margin=toast.Margin=new Thickness(10,0,10,0);toast.FontWeight=FontWeights.Normal;toast.Opacity=0;toast.TextWrapping=TextWrapping.Wrap;toast.MaxHeight=32;toast.Margin=new Thickness(0,2,0,0);toast.HorizontalAlignment=HorizontalAlignment.Left;notificationTitle=new(){Text="LanraRio",Foreground=Brushes.White,FontFamily=new FontFamily(UiFont),FontSize=11,FontWeight=FontWeights.SemiBold};toastContent=new(){VerticalAlignment=VerticalAlignment.Center};toastContent.Children.Add(notificationTitle);toastContent.Children.Add(toast);foreach(var e in new UIElement[]{mini,toastContent,tabs})Grid.SetColumn(e,2);Grid.SetColumn(clock,1);Grid.SetColumn(battery,4);settingsButton=IconButton("\uE713",OpenSettings,"Paramètres",26);settingsButton.Margin=new Thickness(3,0,3,0);Grid.SetColumn(settingsButton,3);foreach(var e in new UIElement[]{clock,mini,toastContent,tabs,settingsButton,battery})header.Children.Add(e);
        // root and halo sit 3 px inside a Canvas so the halo's drop shadow stays inside the
        // window. Both are sized to the window minus 6 and follow SizeChanged; for example a
        // 300×36 window gives a 294×30 root.
        bodyScroll=new(){Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Hidden,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Margin=new Thickness(0,2,0,3)};Grid.SetRow(bodyScroll,1);g.Children.Add(header);g.Children.Add(bodyScroll);root.Child=g;var c=new Canvas();Canvas.SetLeft(halo,3);Canvas.SetTop(halo,3);c.Children.Add(halo);Canvas.SetLeft(root,3);Canvas.SetTop(root,3);c.Children.Add(root);Content=c;root.Width=Math.Max(1,Width-6);root.Height=Math.Max(1,Height-6);halo.Width=root.Width;halo.Height=root.Height;SizeChanged+=(_,_)=>halo.Width=root.Width=Math.Max(1,ActualWidth-6);SizeChanged+=(_,_)=>halo.Height=root.Height=Math.Max(1,ActualHeight-6);title.FontWeight=FontWeights.SemiBold;title.TextTrimming=TextTrimming.CharacterEllipsis;artist.Opacity=.58;artist.TextTrimming=TextTrimming.CharacterEllipsis;notes.AcceptsReturn=true;notes.TextWrapping=TextWrapping.Wrap;notes.Background=Brushes.Transparent;notes.Foreground=Brushes.White;notes.CaretBrush=Brushes.White;notes.BorderThickness=new Thickness(0);notes.FontFamily=new FontFamily(UiFont);notes.FontSize=14;
        // Each notes edit updates the setting at once and restarts a 400 ms debounce. The handler
        // is removed and re-added so it is attached only once. Choosing a clipboard item copies
        // its Tag text and stores it as lastClip so the poll does not treat it as new. The
        // selection is cleared so the same item can be chosen again.
        AutomationProperties.SetName(notes,"Bloc-notes");AutomationProperties.SetName(mediaPosition,"Position de lecture");notes.MinHeight=68;notes.Height=68;notes.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;notes.Text=S.Notes;notes.TextChanged+=(_,_)=>{S.Notes=notes.Text;notesDirty=true;notesSaveTimer??=new(){Interval=TimeSpan.FromMilliseconds(400)};notesSaveTimer.Tick-=SaveNotes;notesSaveTimer.Tick+=SaveNotes;notesSaveTimer.Stop();notesSaveTimer.Start();};Closing+=(_,_)=>SaveNotes(null,EventArgs.Empty);cpu.FontWeight=ram.FontWeight=FontWeights.Medium;cpu.FontSize=ram.FontSize=11;cpu.Opacity=ram.Opacity=.82;cpuBar.Height=ramBar.Height=5;cpuBar.Maximum=ramBar.Maximum=100;cpuBar.Background=ramBar.Background=Glass(28);cpuBar.BorderThickness=ramBar.BorderThickness=new Thickness(0);timerLbl.FontWeight=FontWeights.SemiBold;timerLbl.FontFamily=new FontFamily("Segoe UI Variable Display");clipList.Background=Brushes.Transparent;clipList.BorderThickness=new Thickness(0);clipList.Foreground=Brushes.White;ScrollViewer.SetVerticalScrollBarVisibility(clipList,ScrollBarVisibility.Disabled);clipList.SelectionChanged+=(_,_)=>{if(clipList.SelectedItem is ListBoxItem it&&it.Tag is string text){try{Clipboard.SetText(text);lastClip=text;Notify("Texte copié","Presse-papiers");}catch(ExternalException ex){MessageBox.Show("Le presse-papiers est occupé :\n"+ex.Message,"LanraRio",MessageBoxButton.OK,MessageBoxImage.Warning);}clipList.SelectedItem=null;}};
        // menu contextuel au style LanraRio (clic-droit sur l'île)
        MenuItem MakeMenuItem(string label,string glyph){var ic=new TextBlock{Text=glyph,FontFamily=new FontFamily(IconFont),FontSize=16,Width=25,VerticalAlignment=VerticalAlignment.Center,Foreground=acc};var tx=new TextBlock{Text=label,FontSize=13,VerticalAlignment=VerticalAlignment.Center,Foreground=Brushes.White};var sp=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(5,4,14,4)};sp.Children.Add(ic);sp.Children.Add(tx);return new MenuItem{Header=sp,Background=Brushes.Transparent,Foreground=Brushes.White,Padding=new Thickness(4,3,4,3)};}
        // Right-click menu for the island, with Settings and Quit entries.
        var cm=new ContextMenu{Background=new SolidColorBrush(Color.FromRgb(22,23,29)),Foreground=Brushes.White,BorderBrush=new SolidColorBrush(Color.FromRgb(55,57,68)),BorderThickness=new Thickness(1),Padding=new Thickness(5)};
        // Errors while opening settings from the menu are shown in a message box.
        var miS=MakeMenuItem("Paramètres", "\uE713");miS.Click+=(_,_)=>{try{OpenSettings();}catch(Exception ex){MessageBox.Show("Impossible d’ouvrir les paramètres :\n"+ex.Message,"LanraRio",MessageBoxButton.OK,MessageBoxImage.Error);}};
        var miQ=MakeMenuItem("Quitter", "\uE7E8");miQ.Click+=(_,_)=>Application.Current.Shutdown();
        cm.Items.Add(miS);cm.Items.Add(miQ);ContextMenu=cm;
        // Alt + clic gauche déplace l'île et l'ancre à l'écran visé ;
        // un simple clic gauche l'épingle ou la libère.
        MouseLeftButtonDown+=(s,e)=>{
            // Un bouton ou un champ gardent leur clic normal.
            for(var node=e.OriginalSource as DependencyObject;node!=null;node=node is Visual?VisualTreeHelper.GetParent(node):LogicalTreeHelper.GetParent(node)){if(node is ButtonBase or TextBoxBase or Selector or ScrollBar)return;}
            // A left click on an interactive control has already returned in the loop above. Alt
            // plus left click drags the window; a plain left click flips the pin.
            if(Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)){
                // DragMove blocks until the mouse button is released. The flag makes PlaceWindow
                // skip re-anchoring in the meantime, and finally clears it even if DragMove
                // throws.
                dragging=true;try{DragMove();}finally{dragging=false;}
                if(Native.GetWindowRect(new WindowInteropHelper(this).Handle,out var r)){
                    // The target monitor is the one containing the window's horizontal centre and
                    // its top edge. If none matches, the previous display is kept.
                    int cx=(r.L+r.R)/2;
                    display=DesktopPlacement.Monitors().FirstOrDefault(m=>cx>=m.Left&&cx<m.Left+m.Width&&r.T>=m.Top&&r.T<m.Top+m.Height)??display;
                    S.MonitorDevice=display.Device;
                    // The horizontal anchor is stored as a fraction of the free width. Example: on
                    // a 1920-px-wide monitor at Left 0, a 300-px window with L=810 gives 810/1620
                    // = 0.5, which is centred.
                    S.HorizontalPosition=Math.Clamp((double)(r.L-display.Left)/Math.Max(1,display.Width-(r.R-r.L)),0,1);
                    // Saving first means PlaceWindow snaps the window to the newly stored anchor.
                    SaveSettings();PlaceWindow();
                }e.Handled=true;
            } else {pinned=!pinned;}};
    }
    /// <summary>
    /// Standard body button; the action runs on every click.
    /// </summary>
    Button Btn(string c,Action a,double wd=34){var b=new Button{Content=c,MinWidth=wd,Height=30,Margin=new Thickness(0,5,6,0),Padding=new Thickness(9,0,9,0),Background=Surface(22),Foreground=Brushes.White,BorderThickness=new Thickness(0),FontSize=12,FontWeight=FontWeights.Medium};b.Click+=(_,_)=>a();return b;}
    /// <summary>
    /// Square icon variant of Btn. The label becomes both the tooltip and the accessible name.
    /// </summary>
    Button IconButton(string glyph,Action action,string label,double size=30){var b=Btn(glyph,action,size);b.Width=b.Height=size;b.Padding=new Thickness(0);b.FontFamily=new FontFamily(IconFont);b.FontSize=13;b.ToolTip=label;AutomationProperties.SetName(b,label);return b;}
    /// <summary>
    /// The command runs against whatever session is current at click time. A false result means the
    /// player refused it, and exceptions are logged, so neither reaches the UI as an error.
    /// </summary>
    Button MediaButton(string c,Func<GlobalSystemMediaTransportControlsSession,Windows.Foundation.IAsyncOperation<bool>> a)
    {
        var b=Btn(c,async()=>{try{var s=mgr?.GetCurrentSession();if(s!=null&&!await a(s))Notify("Commande non prise en charge par ce lecteur","LanraRio");}catch(Exception ex){Trace.TraceWarning(ex.Message);Notify("Commande multimédia indisponible","LanraRio");}},34);
        // Only the initial state: Slow re-enables each button from the session's reported
        // capabilities every second.
        b.IsEnabled=mgr?.GetCurrentSession()!=null;
        // Slow maps each button to its capability by this tooltip text, so these strings must
        // match the switch in the media refresh.
        b.ToolTip=c switch{"\uE892"=>"Piste précédente","\uE893"=>"Piste suivante",_=>"Lecture / pause"};AutomationProperties.SetName(b,(string)b.ToolTip);
        mediaButtons.Add(b);
        return b;
    }
    /// <summary>
    /// Common card wrapper. BuildBody later resets its background and border depending on the page.
    /// </summary>
    Border Panel(UIElement e)=>new(){Child=e,Margin=new Thickness(6,7,6,3),Padding=new Thickness(12),MinHeight=120,CornerRadius=new CornerRadius(22),Background=new LinearGradientBrush(PanelTop,PanelBottom,90),BorderBrush=new LinearGradientBrush(Color.FromArgb(38,255,255,255),Color.FromArgb(14,255,255,255),90),BorderThickness=new Thickness(1)};
    /// <summary>
    /// The icon takes its colour from the AccentBrush resource, so existing headers follow accent
    /// changes that Apply makes.
    /// </summary>
    StackPanel WidgetHeader(string glyph,string label){var p=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,8)};var icon=new TextBlock{Text=glyph,FontFamily=new FontFamily(IconFont),FontSize=12,Foreground=acc,Margin=new Thickness(0,0,7,0),VerticalAlignment=VerticalAlignment.Center};icon.SetResourceReference(TextBlock.ForegroundProperty,"AccentBrush");p.Children.Add(icon);p.Children.Add(new TextBlock{Text=label,FontFamily=new FontFamily(UiFont),FontSize=10,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Color.FromArgb(190,226,230,245)),VerticalAlignment=VerticalAlignment.Center});return p;}
    /// <summary>
    /// Called on start, on settings changes and on every tab click. It recomputes activity and
    /// monitor, restyles everything from the settings, rebuilds the tab buttons and the body, then
    /// requests a weather refresh.
    /// </summary>
    public void Apply(){
        UpdateActivity();
        effectiveMonitorDevice=EffectiveMonitorDevice();
        display=DesktopPlacement.Selected(effectiveMonitorDevice);
        PlaceWindow();
        desktop?.UpdateShortcut(S.GlobalShortcut);var bg=ParseColor(S.Background,Ink);
        // Diagonal gradient from the background colour to that colour plus 16 per channel, capped
        // at 255, both at the configured opacity. Example: Opacity 0.9 gives alpha 229, and Ink
        // (8,10,13) runs to (24,26,29).
        root.Background=new LinearGradientBrush(Color.FromArgb((byte)(S.Opacity*255),bg.R,bg.G,bg.B),Color.FromArgb((byte)(S.Opacity*255),(byte)Math.Min(255,bg.R+16),(byte)Math.Min(255,bg.G+16),(byte)Math.Min(255,bg.B+16)),new Point(0,0),new Point(1,1));
        root.CornerRadius=new CornerRadius(S.CornerRadius);
        root.BorderThickness=new Thickness(1);
        accentColor=ParseColor(S.Accent,Color.FromRgb(22,140,255));
        acc=new SolidColorBrush(accentColor);
        // Publishing the brush as a resource updates every element bound to AccentBrush.
        Resources["AccentBrush"]=acc;
        root.BorderBrush=new LinearGradientBrush(Color.FromArgb(90,accentColor.R,accentColor.G,accentColor.B),Color.FromArgb(35,accentColor.R,accentColor.G,accentColor.B),90);
        // Apply has just reset the border to the gradient. Clearing the flag makes Tick reapply
        // the accent border if a notification is still showing.
        notificationBorderActive=false;
        toast.Foreground=acc; cpuBar.Foreground=ramBar.Foreground=acc;
        // Base font size 13 scaled by TextScale. Several controls get their own scaled size just
        // below.
        double ts=13*S.TextScale;foreach(var t in new TextBlock[]{clock,mini,toast,battery,title,artist,cpu,ram})t.FontSize=ts;
        halo.BorderBrush=acc;halo.Opacity=0.4;halo.Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=accentColor,BlurRadius=8,ShadowDepth=0,Opacity=0.4,RenderingBias=System.Windows.Media.Effects.RenderingBias.Performance};
        timerRing.Accent=acc;timerRing.InvalidateVisual();
        waveform.Accent=acc;waveform.InvalidateVisual();
        toast.Foreground=Brushes.White;
        artist.FontSize=11*S.TextScale;title.FontSize=12*S.TextScale;clock.FontSize=11*S.TextScale;battery.FontSize=10*S.TextScale;
        timerLbl.FontSize=32*S.TextScale;
        notes.FontSize=13*S.TextScale;
        Topmost=S.AlwaysOnTop;
        // A hidden tab cannot stay selected: the page falls back to home when its tab is switched
        // off.
        if((page==2&&!S.ClipEnabled)||(page==1&&!S.ShowTimerTab)||(page==3&&!S.ShowAppsTab))page=0;
        if(page==4&&!S.ShowWeather)page=0;
        if(page==5&&!S.ShowCalendarTab)page=0;
        // Disabling the clipboard clears history and lastClip. With clipInit false, the next
        // capture after re-enabling adds the current text without a notification.
        if(!S.ClipEnabled){clips.Clear();RefreshClips();lastClip=null;clipInit=false;}
        while(clips.Count>S.ClipMax)clips.RemoveAt(clips.Count-1);
        tabs.Children.Clear();
        // Home and Modes are always present. The other tabs depend on their settings.
        var tabItems=new List<(string Glyph,string Name,int Index)>{("\uE80F","Accueil",0)};
        if(S.ShowTimerTab)tabItems.Add(("\uE916","Minuteur",1));if(S.ClipEnabled)tabItems.Add(("\uE8C8","Presse-papiers",2));if(S.ShowAppsTab)tabItems.Add(("\uE71D","Applications",3));if(S.ShowWeather)tabItems.Add(("\uE706","Météo",4));if(S.ShowCalendarTab)tabItems.Add(("\uE787","Google Calendar",5));tabItems.Add(("\uE7FC","Modes",6));
        // Tabs are sorted by their index's position in TabOrder. IndexOf gives -1 for indices not
        // listed, so those sort first, and OrderBy keeps their order stable. A click sets the page
        // and reruns Apply.
        foreach(var item in tabItems.OrderBy(d=>S.TabOrder.IndexOf(d.Index))){var (g,n,i)=item;var b=Btn(g,()=>{page=i;Apply();},28);b.Height=24;b.Padding=new Thickness(0);b.Margin=new Thickness(2,0,2,0);b.FontFamily=new FontFamily(IconFont);b.FontSize=12;b.ToolTip=n;AutomationProperties.SetName(b,n);if(i==page){b.Background=new SolidColorBrush(Color.FromArgb(28,accentColor.R,accentColor.G,accentColor.B));b.Foreground=acc;}else b.Background=Surface(10);tabs.Children.Add(b);}
        BuildBody();
        _=RefreshWeatherAsync();
        // The calendar is only refreshed while its page is shown.
        if(page==5)calendarView?.RefreshAsync();
    }
    /// <summary>
    /// Rebuilds the page contents. Heavy panels are built once and cached; body.Children.Clear
    /// detaches them before they are re-added.
    /// </summary>
    void BuildBody(){
        // The scroll position is only reset when the page actually changes, not on every rebuild.
        if(displayedPage!=page){bodyScroll.ScrollToTop();displayedPage=page;}
        body.Children.Clear();
        // On the home page widgets sit side by side, one column each, unless the layout is Stack,
        // or Auto with ExpandedW under 500. Other pages use one column. Example: three widgets,
        // Auto, ExpandedW 720 gives 3 columns; ExpandedW 420 gives 1.
        int n=(S.ShowMedia?1:0)+(S.ShowStats?1:0)+(S.ShowNotes?1:0);body.Columns=page==0&&!(S.Layout=="Stack"||(S.Layout=="Auto"&&S.ExpandedW<500))?Math.Max(1,n):1;
        if(page==0){
            // The media card is built the first time the home page is shown and reused afterwards.
            if(mediaPanel==null){playBtn=MediaButton("\uE768",s=>s.TryTogglePlayPauseAsync());playBtn.FontFamily=new FontFamily(IconFont);playBtn.FontSize=14;var btns=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,1,0,0)};btns.Children.Add(MediaButton("\uE892",s=>s.TrySkipPreviousAsync()));btns.Children.Add(playBtn);btns.Children.Add(MediaButton("\uE893",s=>s.TrySkipNextAsync()));foreach(Button b in btns.Children.OfType<Button>()){b.FontFamily=new FontFamily(IconFont);b.FontSize=12;b.MinWidth=b.Width=28;b.Height=26;b.Padding=new Thickness(0);b.Margin=new Thickness(2,3,2,0);b.Background=Brushes.Transparent;}playBtn.Background=Surface(26);var mediaInfo=new StackPanel();mediaInfo.Children.Add(WidgetHeader("\uE8D6","MUSIQUE"));
                var mediaRow=new Grid();mediaRow.ColumnDefinitions.Add(new(){Width=GridLength.Auto});mediaRow.ColumnDefinitions.Add(new());var artFrame=new Grid{Width=42,Height=42};
                artFrame.Children.Add(new TextBlock{Text="\uE8D6",FontFamily=new FontFamily(IconFont),FontSize=20,Foreground=Glass(150),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center});
                albumArt.Width=albumArt.Height=42;artFrame.Children.Add(albumArt);artFrame.Clip=new RectangleGeometry(new Rect(0,0,42,42),10,10);
                artworkFrame=new(){Child=artFrame,CornerRadius=new CornerRadius(10),Background=Surface(16),Margin=new Thickness(0,0,8,0)};
                var info=new StackPanel{VerticalAlignment=VerticalAlignment.Center};info.Children.Add(title);info.Children.Add(artist);Grid.SetColumn(info,1);
                mediaRow.Children.Add(artworkFrame);mediaRow.Children.Add(info);
                mediaInfo.Children.Add(mediaRow);
                waveform.ToolTip="Progression stylisée du morceau, pas un spectre audio";
                mediaInfo.Children.Add(waveform);
                // Every value change moves the waveform. A seek is only sent for user changes: not
                // while the poll is updating, not while a seek is pending, and not when seeking is
                // disabled. Seconds are converted to TimeSpan ticks for the session call.
                mediaPosition.ValueChanged+=async(_,_)=>{waveform.Progress=mediaPosition.Value/Math.Max(1,mediaPosition.Maximum);waveform.InvalidateVisual();if(updatingMediaPosition||seeking||!mediaPosition.IsEnabled)return;var s=mgr?.GetCurrentSession();if(s==null)return;seeking=true;try{if(!await s.TryChangePlaybackPositionAsync(TimeSpan.FromSeconds(mediaPosition.Value).Ticks))Notify("Déplacement non pris en charge","LanraRio");}catch(Exception ex){Trace.TraceWarning(ex.Message);Notify("Déplacement indisponible","LanraRio");}finally{seeking=false;}};
                mediaPosition.Height=24;
                mediaTime.HorizontalAlignment=HorizontalAlignment.Center;mediaInfo.Children.Add(mediaPosition);mediaInfo.Children.Add(mediaTime);mediaInfo.Children.Add(btns);
                mediaPanel=Panel(mediaInfo);}
            // Stats and notes cards are also built once. The notes placeholder shows only while
            // the text is empty.
            if(statsPanel==null){var sys=new StackPanel();sys.Children.Add(WidgetHeader("\uE9D9","SYSTÈME"));sys.Children.Add(new TextBlock{Text="Performances en direct",Foreground=Glass(125),FontSize=10,Margin=new Thickness(0,0,0,12)});sys.Children.Add(cpu);sys.Children.Add(cpuBar);sys.Children.Add(new Border{Height=13});sys.Children.Add(ram);sys.Children.Add(ramBar);statsPanel=Panel(sys);}            if(notesPanel==null){var notesBox=new DockPanel();var noteHeader=WidgetHeader("\uE70B","NOTES");DockPanel.SetDock(noteHeader,Dock.Top);notesBox.Children.Add(noteHeader);var noteArea=new Grid();var placeholder=new TextBlock{Text="Une idée à garder…",Foreground=Glass(135),FontSize=12,Margin=new Thickness(3,3,0,0),IsHitTestVisible=false};notes.TextChanged+=(_,_)=>placeholder.Visibility=notes.Text.Length==0?Visibility.Visible:Visibility.Collapsed;placeholder.Visibility=notes.Text.Length==0?Visibility.Visible:Visibility.Collapsed;noteArea.Children.Add(placeholder);noteArea.Children.Add(notes);notesBox.Children.Add(noteArea);notesPanel=Panel(notesBox);}
            // WidgetOrder decides the card order. Names other than Media, Stats and Notes are
            // ignored, as are widgets switched off.
            foreach(var widget in S.WidgetOrder){
                if(widget=="Media"&&S.ShowMedia)body.Children.Add(mediaPanel);
                if(widget=="Stats"&&S.ShowStats)body.Children.Add(statsPanel);
                if(widget=="Notes"&&S.ShowNotes)body.Children.Add(notesPanel);
            }
            // Shown when every home widget is disabled, so the page is never blank.
            if(body.Children.Count==0)body.Children.Add(Panel(new TextBlock{Text="Activez vos widgets dans les paramètres.",Foreground=Glass(190),TextWrapping=TextWrapping.Wrap}));
        }else if(page==1){
            // The timer card is built once and reused.
            if(timerPanel==null){
                var timerStack=new StackPanel{Margin=new Thickness(8,2,8,2)};
                var timerRow=new Grid{Margin=new Thickness(0,3,0,12)};timerRow.ColumnDefinitions.Add(new(){Width=GridLength.Auto});timerRow.ColumnDefinitions.Add(new());timerRow.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
                var ring=new Grid{Width=54,Height=54,Margin=new Thickness(0,0,12,0)};ring.Children.Add(timerRing);var mark=new TextBlock{Text="\uE916",FontFamily=new FontFamily(IconFont),FontSize=23,Foreground=acc,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};mark.SetResourceReference(TextBlock.ForegroundProperty,"AccentBrush");ring.Children.Add(mark);timerRow.Children.Add(ring);
                var status=new StackPanel{VerticalAlignment=VerticalAlignment.Center};timerStatus=new TextBlock{Text="Session de concentration",Foreground=Glass(190),FontSize=11,TextTrimming=TextTrimming.CharacterEllipsis,MaxWidth=180,HorizontalAlignment=HorizontalAlignment.Left};status.Children.Add(timerStatus);status.Children.Add(timerLbl);Grid.SetColumn(status,1);timerRow.Children.Add(status);
                // Reset clears the pending session, so an abandoned focus session is never
                // recorded. timerDuration 0 makes the ring empty.
                var controls=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};timerToggleButton=IconButton("\uE768",ToggleTimer,"Démarrer",30);timerToggleButton.Margin=new Thickness(6,0,6,0);controls.Children.Add(timerToggleButton);var reset=IconButton("\uE72C",()=>{pendingFocusSession=null;tRun=false;tLeft=TimeSpan.Zero;timerDuration=0;TimerTick();},"Réinitialiser",30);reset.Margin=new Thickness(0);controls.Children.Add(reset);Grid.SetColumn(controls,2);timerRow.Children.Add(controls);
                timerLbl.HorizontalAlignment=HorizontalAlignment.Left;timerLbl.Margin=new Thickness(0);timerStack.Children.Add(timerRow);
                var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};
                // Each button captures its own minutes value; the tooltip adds "s" for values
                // above 1.
                foreach(var minutes in new[]{1,5,10,25}){var b=Btn("+"+minutes,()=>AddTimerMinutes(minutes),42);b.ToolTip=$"Ajouter {minutes} minute{(minutes>1?"s":"")}";AutomationProperties.SetName(b,(string)b.ToolTip);actions.Children.Add(b);}
                timerStack.Children.Add(actions);
                timerPanel=Panel(timerStack);
            }
            // TimerTick refreshes the label and ring right away instead of waiting for the next
            // Slow pass.
            body.Children.Add(timerPanel);TimerTick();
        }else if(page==2){
            if(clipboardPanel==null){
                var history=new DockPanel();
                var header=new DockPanel{Margin=new Thickness(0,0,0,8)};
                // Clears the in-memory history only; the system clipboard is left as it is.
                var clear=IconButton("\uE74D",()=>{clips.Clear();RefreshClips();},"Effacer l’historique",26);clear.Margin=new Thickness(8,0,0,0);DockPanel.SetDock(clear,Dock.Right);header.Children.Add(clear);
                clipboardCount.Foreground=Glass(155);clipboardCount.FontSize=11;clipboardCount.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(clipboardCount,Dock.Right);header.Children.Add(clipboardCount);header.Children.Add(WidgetHeader("\uE8C8","PRESSE-PAPIERS"));DockPanel.SetDock(header,Dock.Top);history.Children.Add(header);
                // Paging buttons just step the index; RefreshClips clamps it, so Previous on the
                // first page stays there.
                var pages=new StackPanel{Orientation=Orientation.Horizontal};pages.Children.Add(Btn("Précédent",()=>{clipboardPage--;RefreshClips();},34));pages.Children.Add(clipboardPageLabel);pages.Children.Add(Btn("Suivant",()=>{clipboardPage++;RefreshClips();},34));clipboardPageLabel.Foreground=Brushes.White;clipboardPageLabel.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(pages,Dock.Bottom);history.Children.Add(pages);
                var area=new Grid();clipboardEmpty.Text="Rien de copié pour le moment.\nVos prochains textes apparaîtront ici.";clipboardEmpty.Foreground=Glass(180);clipboardEmpty.FontSize=12;clipboardEmpty.TextWrapping=TextWrapping.Wrap;clipboardEmpty.Margin=new Thickness(8,18,8,18);clipboardEmpty.HorizontalAlignment=HorizontalAlignment.Center;
                // The list and the empty message share one grid cell; RefreshClips shows the
                // message only when there are no clips.
                area.Children.Add(clipList);area.Children.Add(clipboardEmpty);history.Children.Add(area);clipboardPanel=Panel(history);}
            body.Children.Add(clipboardPanel);RefreshClips();
        }else if(page==4){
            if(weatherPanel==null){
                var weather=new StackPanel();
                weatherCity.Foreground=Brushes.White;weatherCity.FontWeight=FontWeights.SemiBold;weatherCity.TextTrimming=TextTrimming.CharacterEllipsis;
                var weatherRow=new Grid{MinHeight=68,Margin=new Thickness(0,6,0,0)};weatherRow.ColumnDefinitions.Add(new(){Width=GridLength.Auto});weatherRow.ColumnDefinitions.Add(new(){Width=GridLength.Auto});weatherRow.ColumnDefinitions.Add(new());
                weatherIcon.FontFamily=new FontFamily(IconFont);weatherIcon.FontSize=42;weatherIcon.Foreground=Brushes.WhiteSmoke;weatherIcon.VerticalAlignment=VerticalAlignment.Center;weatherIcon.Margin=new Thickness(0,0,12,0);weatherTemperature.Foreground=Brushes.White;weatherTemperature.FontSize=36;weatherTemperature.FontWeight=FontWeights.Light;weatherTemperature.VerticalAlignment=VerticalAlignment.Center;weatherTemperature.Margin=new Thickness(0,0,18,0);Grid.SetColumn(weatherTemperature,1);Grid.SetColumn(weatherDetails,2);
                weatherRow.Children.Add(weatherIcon);weatherRow.Children.Add(weatherTemperature);weatherRow.Children.Add(weatherDetails);weatherDetails.Foreground=Glass(215);weatherDetails.TextWrapping=TextWrapping.Wrap;weatherDetails.FontSize=12;weatherDetails.VerticalAlignment=VerticalAlignment.Center;
                weatherStatus.Foreground=Glass(170);weatherStatus.FontSize=11;weatherStatus.TextWrapping=TextWrapping.Wrap;weatherStatus.Margin=new Thickness(0,2,0,0);
                // A forced refresh bypasses the 10-minute throttle but still waits for any load in
                // progress.
                weatherRefresh=Btn("Actualiser",()=>_=RefreshWeatherAsync(true),80);weatherRefresh.HorizontalAlignment=HorizontalAlignment.Left;weatherRefresh.Height=24;weatherRefresh.Margin=new Thickness(0,5,8,0);
                weather.Children.Add(weatherCity);weather.Children.Add(weatherRow);weather.Children.Add(weatherStatus);weather.Children.Add(weatherForecast);weather.Children.Add(forecastCards);var weatherActions=new WrapPanel();weatherActions.Children.Add(weatherRefresh);weatherActions.Children.Add(new TextBlock{Text="Open-Meteo · CC BY 4.0",Foreground=Glass(150),FontSize=10,Margin=new Thickness(0,9,0,0)});weather.Children.Add(weatherActions);weatherPanel=Panel(weather);}
            body.Children.Add(weatherPanel);
        }else if(page==6){
            // The dashboard is rebuilt each time, re-parenting its persistent text blocks and
            // chart.
            body.Children.Add(Panel(BuildActivityDashboard()));
        }else if(page==5){
            // The calendar view is created once. It is detached from its previous card first,
            // because a WPF element can only have one parent.
            calendarView??=new GoogleCalendarView(calendarService,true);
            if(calendarView.Parent is Border oldPanel)oldPanel.Child=null;
            body.Children.Add(Panel(calendarView));
        }else {
            // Apps page, which is also the fallback for any page value not handled above.
            var row=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,5,0,3)};
            // Eight apps per page. Example: 17 apps allow pages 0 to 2 ((17-1)/8 = 2); with no
            // apps the page is 0.
            appsPage=Math.Clamp(appsPage,0,Math.Max(0,(S.Apps.Count-1)/8));
            foreach(var a in S.Apps.Skip(appsPage*8).Take(8).ToList())
                row.Children.Add(AppBtn(a));
            // New apps are named after the file name without extension, saved, and the page is
            // rebuilt to show them.
            var add=Btn("\uE710",()=>{var d=new OpenFileDialog();if(d.ShowDialog()==true){S.Apps.Add(new(){Name=System.IO.Path.GetFileNameWithoutExtension(d.FileName),Path=d.FileName});SaveSettings();BuildBody();}},40);add.FontFamily=new FontFamily(IconFont);add.FontSize=16;add.ToolTip="Ajouter une application";row.Children.Add(add);
            var appPanel=new StackPanel();appPanel.Children.Add(WidgetHeader("\uE71D","APPLICATIONS"));
            if(S.Apps.Count==0)appPanel.Children.Add(new TextBlock{Text="Vos apps, à portée de clic. Ajoutez votre premier raccourci.",Foreground=Glass(150),FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,2,0,10)});
            appPanel.Children.Add(row);
            // The page count rounds up: 17 apps give (17+7)/8 = 3 pages.
            if(S.Apps.Count>8){var nav=new StackPanel{Orientation=Orientation.Horizontal};nav.Children.Add(Btn("Précédent",()=>{appsPage--;BuildBody();},34));nav.Children.Add(new TextBlock{Text=$"{appsPage+1} / {(S.Apps.Count+7)/8}",Foreground=Brushes.White,VerticalAlignment=VerticalAlignment.Center});nav.Children.Add(Btn("Suivant",()=>{appsPage++;BuildBody();},34));appPanel.Children.Add(nav);}
            body.Children.Add(Panel(appPanel));
        }
        // Only home-page cards keep the card background and border. Other pages draw their single
        // panel flat.
        foreach(var widget in body.Children.OfType<Border>())
        {
            widget.Background=page==0?new LinearGradientBrush(PanelTop,PanelBottom,90):Brushes.Transparent;
            widget.BorderThickness=page==0?new Thickness(1):new Thickness(0);
        }
    }
    /// <summary>
    /// Runs every second from activityTimer and also from Slow and Apply. Entering Gaming dismisses
    /// the current notification and drops keyboard focus unless the window is pinned.
    /// </summary>
    void UpdateActivity()
    {
        if(closed)return;
        // The code treats Update's true result as a mode change and reacts to it only when the new
        // mode is Gaming.
        if(activityModes.Update(S)&&activityModes.Mode==ActivityMode.Gaming){notificationUntil=DateTime.MinValue;if(!pinned)Keyboard.ClearFocus();}
        string monitor=EffectiveMonitorDevice();
        // A profile can switch the target monitor when the foreground application changes, so the
        // window is re-placed.
        if(effectiveMonitorDevice!=monitor){effectiveMonitorDevice=monitor;display=DesktopPlacement.Selected(monitor);PlaceWindow();}
        // FPS is only read for the target process in Gaming mode. Other modes show a hint instead.
        fpsReading=activityModes.Mode==ActivityMode.Gaming?fpsSource.Read(activityModes.TargetProcessId,activityModes.TargetProcessName):new(null,"Activez le mode Gaming pour mesurer les FPS du jeu au premier plan.");
        // FPS history is tied to the Gaming session and reset when leaving it.
        if(activityModes.Mode==ActivityMode.Gaming){fpsSummary=fpsHistory.Observe(activityModes.TargetProcessId,activityModes.TargetProcessName,fpsReading);gpuSnapshot=gpuTelemetry?.Read();}
        else{fpsHistory.Reset();fpsSummary=null;gpuSnapshot=null;}
        UpdateActivityText();UpdateGamingOverlay();
        // Fire-and-forget; the companion method checks closed after its await.
        _=RefreshCalendarCompanionAsync();
        // Due reminders are polled outside Gaming. Any of the listed load or save failures turns
        // polling off for the rest of this window's life and warns the user once.
        if(pollProductivity&&!productivityErrorShown&&activityModes.Mode!=ActivityMode.Gaming)
        {
            try{var due=ProductivityWorkspace.Shared.PollDue(DateTimeOffset.Now);if(due.Count>0)Notify(string.Join("\n",due.Select(task=>task.Title)),"Rappel de tâche");}
            catch (Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or System.Text.Json.JsonException)
            {
                // Set first so the warning dialog cannot be triggered again while the method runs.
                productivityErrorShown=true;
                Trace.TraceWarning("Rappels locaux indisponibles ({0}).",ex.GetType().Name);
                MessageBox.Show("Les rappels locaux ne peuvent pas être chargés ou enregistrés. Consultez l’espace Productivité pour corriger le fichier local.","LanraRio",MessageBoxButton.OK,MessageBoxImage.Warning);
            }
        }
        // With HideInFullscreen on, a fullscreen foreground window hides the island, except in
        // Gaming mode where it stays visible.
        if(IsLoaded)Visibility=S.HideInFullscreen&&activityModes.Mode!=ActivityMode.Gaming&&IsFullscreenApp()?Visibility.Hidden:Visibility.Visible;
    }
    /// <summary>
    /// The calendar is only refreshed in full when compact text or reminders need it. Due meetings
    /// are joined into one notification, one line per meeting.
    /// </summary>
    async Task RefreshCalendarCompanionAsync()
    {
        // The argument tells the companion whether events must be loaded; both compact mode and
        // reminders need them.
        await calendarCompanion.RefreshAsync(S.CalendarCompact||S.CalendarReminders);
        if(closed)return;
        mini.ToolTip=string.IsNullOrEmpty(calendarCompanion.Status)?null:calendarCompanion.Status;
        // No reminder notifications in Gaming mode or when reminders are off.
        if(!S.CalendarReminders||activityModes.Mode==ActivityMode.Gaming)return;
        var meetings=calendarCompanion.DueReminders().Select(e=>$"{e.Start:HH:mm} · {e.Title}").ToArray();if(meetings.Length>0)Notify(string.Join("\n",meetings),"Rendez-vous dans 10 minutes");
    }

    /// <summary>
    /// Refreshes every text of the activity dashboard and the brand label from the current mode,
    /// FPS, telemetry and timer state.
    /// </summary>
    void UpdateActivityText()
    {
        activityTitle.Text=activityModes.Mode==ActivityMode.Gaming?"GAMING MODE":activityModes.Mode==ActivityMode.Developer?"DEVELOPER MODE":"VOTRE RYTHME, VOTRE ISLAND";
        activityDetails.Text=(activityModes.Automatic?"Détection automatique":"Activation manuelle")+(activityModes.ApplicationName.Length>0?" · "+activityModes.ApplicationName:"")+"\n"+(
            activityModes.Mode==ActivityMode.Gaming?"Concentrez-vous sur le jeu. LanraRio reste discret, même en plein écran.":
            activityModes.Mode==ActivityMode.Developer?"Un espace de concentration, vos notes et vos outils à portée de main.":
            "Ouvrez un jeu ou votre éditeur pour activer son profil. Vous pouvez aussi choisir un mode ci-dessous.");
        gamingStats.Text=PerformanceText();
        // A missing FPS value shows a dash rather than zero.
        fpsValue.Text=fpsReading.FramesPerSecond is double fps?$"{fps:0} FPS":"FPS —";
        fpsDetails.Text=fpsReading.Status;
        // Three lines: FPS history summary or a waiting message, GPU utilisation and temperature
        // or the telemetry status, and a fixed note that 1 % lows are not computed.
        telemetryDetails.Text=(fpsSummary is null?"Historique FPS en attente de mesures.\n":
            $"Moy. {fpsSummary.AverageFps:0} FPS · Min. échantillonné {fpsSummary.LowestSecondFps:0} · "+
            (fpsSummary.CurrentFrameTimeMs is double frameTime?$"{frameTime:0.0} ms\n":"Frametime —\n"))+
            (gpuSnapshot?.HasData==true?"GPU "+(gpuSnapshot.UtilizationPercent is double utilization?$"{utilization:0}%":"—")+" · "+(gpuSnapshot.TemperatureCelsius is double temperature?$"{temperature:0} °C":"Temp. —"):
                gpuSnapshot?.Status??"GPU : capteurs MSI Afterburner indisponibles.")+"\n"+
            "1 % low : indisponible sans capture de toutes les images.";
        // The chart reuses the tracker's history list and redraws on every update.
        fpsChart.Values=fpsHistory.FpsHistory;fpsChart.Accent=acc;fpsChart.InvalidateVisual();
        // Reuses timerLbl, so it shows the value from the last TimerTick.
        developerTimer.Text=tLeft>TimeSpan.Zero?(tRun?"Concentration · ":"En pause · ")+timerLbl.Text:"Prêt pour une session de concentration";
        developerTimer.ToolTip="Le minuteur ne démarre jamais automatiquement lors d’un changement de mode.";
        brandName.Text=activityModes.Mode==ActivityMode.Gaming?"Gaming":activityModes.Mode==ActivityMode.Developer?"Developer":"LanraRio";
    }
    /// <summary>
    /// Sends the overlay text in Gaming mode with the overlay enabled, and null otherwise. Whatever
    /// Update returns is shown as the overlay status.
    /// </summary>
    void UpdateGamingOverlay()
    {
        // Stays null unless Gaming mode is active and the overlay setting is on.
        string text=null;
        if(activityModes.Mode==ActivityMode.Gaming&&S.GamingOverlayEnabled)
        {
            string fps=fpsReading.FramesPerSecond is double value?$"{value:0} FPS":"FPS --";
            string cpuText=cpuUsage is double cpuValue?$"{cpuValue:0}%":"--";
            string ramText=ramUsage is double ramValue?$"{ramValue:0}%":"--";
            // Running shows "Focus", paused with time left shows "Pause", and idle shows a ready
            // label.
            string timer=tRun?"Focus "+timerLbl.Text:tLeft>TimeSpan.Zero?"Pause "+timerLbl.Text:"Focus pret";
            text=$"<C=168CFF>LanraRio<C>  {fps}  |  CPU {cpuText}  RAM {ramText}\n{timer}";
        }
        overlayDetails.Text=gamingOverlay.Update(text);
    }

    /// <summary>
    /// CPU and RAM percentages rounded to whole numbers, with a dash when a value is unavailable.
    /// </summary>
    string PerformanceText()=>"CPU "+(cpuUsage is double cpu?$"{cpu:0}%":"—")+" · RAM "+(ramUsage is double ram?$"{ram:0}%":"—");
    string GamingCompactText()=>(fpsReading.FramesPerSecond is double fps?$"{fps:0} FPS":"FPS —")+" · "+PerformanceText();
    /// <summary>
    /// Builds the Modes page. The persistent text blocks keep their content between rebuilds, and
    /// UpdateActivityText fills them at the end.
    /// </summary>
    StackPanel BuildActivityDashboard()
    {
        // Detach persistent controls first: a WPF element can have only one parent.
        foreach(var control in new TextBlock[]{activityTitle,activityDetails,gamingStats,developerTimer,fpsValue,fpsDetails,overlayDetails,telemetryDetails})
            if(control.Parent is Panel oldPanel)oldPanel.Children.Remove(control);
        // The chart is detached for the same single-parent reason.
        if(fpsChart.Parent is Panel oldChartPanel)oldChartPanel.Children.Remove(fpsChart);
        var dock=new StackPanel();
        activityTitle.Foreground=Brushes.White;activityTitle.FontSize=15;activityTitle.FontWeight=FontWeights.SemiBold;
        activityDetails.Foreground=Glass(180);activityDetails.FontSize=12;activityDetails.TextWrapping=TextWrapping.Wrap;activityDetails.Margin=new Thickness(0,8,0,12);
        dock.Children.Add(activityTitle);dock.Children.Add(activityDetails);
        var modes=new WrapPanel();
        // Each button stores the mode, dismisses the current notification, saves, and applies the
        // change so the mode takes effect at once. The selected mode is tinted with the accent.
        foreach(var item in new[]{("Auto","Auto"),("Normal","Normal"),("Gaming","Gaming"),("Developer","Developer")}){var b=Btn(item.Item1,()=>{S.ActivityMode=item.Item2;notificationUntil=DateTime.MinValue;SaveSettings();Apply();UpdateActivity();},58);AutomationProperties.SetName(b,"Mode "+item.Item1);b.Background=S.ActivityMode==item.Item2?new SolidColorBrush(Color.FromArgb(40,accentColor.R,accentColor.G,accentColor.B)):Surface(18);modes.Children.Add(b);}dock.Children.Add(modes);
        gamingStats.Foreground=acc;gamingStats.FontSize=22;gamingStats.FontWeight=FontWeights.SemiBold;gamingStats.Margin=new Thickness(0,18,0,8);dock.Children.Add(gamingStats);
        fpsValue.Foreground=acc;fpsValue.FontSize=30;fpsValue.FontWeight=FontWeights.SemiBold;dock.Children.Add(fpsValue);fpsDetails.Foreground=Glass(160);dock.Children.Add(fpsDetails);
        telemetryDetails.Foreground=Glass(160);dock.Children.Add(telemetryDetails);
        dock.Children.Add(fpsChart);
        overlayDetails.Foreground=Glass(160);dock.Children.Add(overlayDetails);
        developerTimer.Foreground=Brushes.White;developerTimer.Margin=new Thickness(0,18,0,5);dock.Children.Add(developerTimer);
        var tools=new WrapPanel();
        // If a session exists it only opens the timer page. Otherwise it starts 25 minutes without
        // setting pendingFocusSession, so completion is not recorded through RecordPomodoro. The
        // button is disabled when the timer tab is hidden.
        var focus=Btn("Concentration 25 min",()=>{if(tRun||tLeft>TimeSpan.Zero){page=1;Apply();return;}AddTimerMinutes(25);ToggleTimer();page=1;Apply();},132);focus.IsEnabled=S.ShowTimerTab;tools.Children.Add(focus);
        tools.Children.Add(Btn("Mes notes",()=>{S.ShowNotes=true;SaveSettings();page=0;Apply();notes.Focus();},82));
        // Disabled while the apps tab is hidden, since page 3 would be reset to home.
        var apps=Btn("Mes outils",()=>{page=3;Apply();},82);apps.IsEnabled=S.ShowAppsTab;tools.Children.Add(apps);
        tools.Children.Add(Btn("Configurer les apps",OpenSettings,130));
        dock.Children.Add(tools);UpdateActivityText();
        return dock;
    }
    /// <summary>
    /// Builds an app tile from the file's associated icon. Any extraction failure is logged and a
    /// generic glyph is shown. Left click launches the app; right click removes it from the list.
    /// </summary>
    Button AppBtn(AppItem a)
    {
        // The System.Drawing icon is disposed after its handle has been converted to a WPF bitmap.
        var sp=new StackPanel{Width=40};try{using var icon=System.Drawing.Icon.ExtractAssociatedIcon(a.Path);sp.Children.Add(new Image{Width=28,Height=28,Source=Imaging.CreateBitmapSourceFromHIcon(icon.Handle,Int32Rect.Empty,BitmapSizeOptions.FromEmptyOptions())});}catch(Exception ex){Trace.TraceWarning("Icône indisponible pour "+a.Name+" : "+ex.Message);sp.Children.Add(new TextBlock{Text="\uE71D",FontFamily=new FontFamily(IconFont),FontSize=22,HorizontalAlignment=HorizontalAlignment.Center});}
        sp.Children.Add(new TextBlock{Text=a.Name,FontSize=9,Foreground=Glass(200),TextTrimming=TextTrimming.CharacterEllipsis,MaxWidth=40,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,6,0,0)});var b=new Button{Content=sp,Margin=new Thickness(2,0,2,6),Padding=new Thickness(6,9,6,7),Background=Brushes.Transparent,BorderThickness=new Thickness(0),ToolTip=a.Path+"\n(clic droit : retirer)"};AutomationProperties.SetName(b,"Ouvrir "+a.Name);
        // Launched through the shell, so documents and shortcuts open with their associated
        // program. Right click removes the entry, saves and rebuilds the page.
        b.Click+=(_,_)=>{try{Process.Start(new ProcessStartInfo(a.Path){UseShellExecute=true});Notify("🚀 "+a.Name);}catch{Notify("Échec du lancement");}};b.MouseRightButtonUp+=(_,e)=>{e.Handled=true;S.Apps.Remove(a);SaveSettings();BuildBody();};return b;
    }
    /// <summary>
    /// Save errors are reported in a message box; the in-memory settings keep the change.
    /// </summary>
    void SaveSettings(){try{S.Save();}catch(Exception ex){MessageBox.Show("Impossible d'enregistrer les paramètres :\n"+ex.Message,"LanraRio",MessageBoxButton.OK,MessageBoxImage.Error);}}
    /// <summary>
    /// Runs the refresh on the dispatcher and unwraps the nested task, so callers from any thread
    /// get the inner task. It is a no-op when closed, not loaded, or weather is hidden.
    /// </summary>
    Task RefreshWeatherAsync(bool force=false)
    {
        // InvokeAsync returns a task wrapping the inner refresh task; Unwrap returns that inner
        // task.
        if(!closed&&IsLoaded&&S.ShowWeather)return Dispatcher.InvokeAsync(()=>RefreshWeatherOnDispatcherAsync(force)).Task.Unwrap();
        return Task.CompletedTask;
    }
    /// <summary>
    /// Fetches current weather for the configured city and fills the weather page and the compact
    /// weather text, throttled by nextWeatherRefresh.
    /// </summary>
    async Task RefreshWeatherOnDispatcherAsync(bool force)
    {
        if(closed||!IsLoaded||!S.ShowWeather)return;
        var location=S.WeatherCity;
        if(location==null||location!=requestedWeatherCity)
        {
            // A new or cleared city resets the display and clears the throttle, so the new city
            // loads at once.
            requestedWeatherCity=location;nextWeatherRefresh=DateTime.MinValue;
            weatherCity.Text=location?.Name??"Choisissez une ville dans les paramètres";weatherTemperature.Text="";weatherDetails.Text="";weatherForecast.Text="";forecastCards.Children.Clear();forecastCards.Visibility=Visibility.Collapsed;weatherIcon.Text="";weatherMini="";weatherStatus.Text="";
        }
        weatherRefresh.IsEnabled=location!=null&&!weatherLoading;
        // Apply and Slow call this every second, but a fetch only happens when forced or once the
        // throttle expires: 10 minutes after success, 1 minute after failure.
        if(location==null||weatherLoading||(!force&&DateTime.UtcNow<nextWeatherRefresh))return;
        weatherLoading=true;weatherRefresh.IsEnabled=false;weatherStatus.Text="Chargement…";
        try
        {
            var reading=await weatherService.GetCurrentAsync(location,weatherCancellation.Token);
            // The result is dropped if the window closed, the city changed, or weather was hidden
            // during the await.
            if(closed||location!=S.WeatherCity||!S.ShowWeather)return;
            weatherIcon.Text=reading.Glyph;
            weatherTemperature.Text=$"{reading.Temperature:0} °C";
            // Keeps only the part of the name before the first comma; "Lyon, France" becomes "22
            // °C · Lyon".
            weatherMini=$"{reading.Temperature:0} °C · {location.Name.Split(',')[0]}";
            weatherDetails.Text=$"{reading.Description} · Ressenti {reading.FeelsLike:0} °C · Vent {reading.WindSpeed:0} km/h";
            weatherForecast.Text=reading.DailyMinimumTemperature is double minimum&&reading.DailyMaximumTemperature is double maximum?$"Aujourd'hui   ↓ {minimum:0}°   ↑ {maximum:0}°":"";
            // At most six hourly cards. Their rain text follows the accent through the resource
            // reference.
            forecastCards.Children.Clear();foreach(var hour in reading.HourlyForecast.Take(6)){var stack=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center};stack.Children.Add(new TextBlock{Text=$"{hour.Time:HH}h",Foreground=Glass(160),FontSize=10,HorizontalAlignment=HorizontalAlignment.Center});stack.Children.Add(new TextBlock{Text=$"{hour.Temperature:0}°",Foreground=Brushes.White,FontSize=15,FontWeight=FontWeights.SemiBold,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,6,0,4)});var rain=new TextBlock{Text=$"{hour.RainProbability}%",Foreground=acc,FontSize=10,HorizontalAlignment=HorizontalAlignment.Center};rain.SetResourceReference(TextBlock.ForegroundProperty,"AccentBrush");stack.Children.Add(rain);forecastCards.Children.Add(new Border{Child=stack,Padding=new Thickness(3,8,3,8),Margin=new Thickness(2,0,2,0),CornerRadius=new CornerRadius(12),Background=Surface(12),ToolTip=$"{hour.Time:HH:mm} · {hour.Temperature:0} °C · Risque de pluie {hour.RainProbability}%"});}
            forecastCards.Visibility=forecastCards.Children.Count==0?Visibility.Collapsed:Visibility.Visible;
            // The throttle is set only after a successful fetch.
            weatherStatus.Text="Actualisé à "+DateTime.Now.ToString("HH:mm");nextWeatherRefresh=DateTime.UtcNow.AddMinutes(10);
        }
        catch(OperationCanceledException) when(closed){}
        catch(Exception error) when(error is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            Trace.TraceWarning("Météo indisponible : "+error.Message);
            // Failures retry after one minute, and only update the status if the city is still the
            // same.
            if(!closed&&location==S.WeatherCity){weatherStatus.Text="Météo indisponible. Vérifiez votre connexion, puis actualisez.";nextWeatherRefresh=DateTime.UtcNow.AddMinutes(1);}
        }
        finally{weatherLoading=false;weatherRefresh.IsEnabled=S.WeatherCity!=null;}
    }
    /// <summary>
    /// Adds time to the timer, whether running, paused or idle, and grows the ring's full scale to
    /// match.
    /// </summary>
    void AddTimerMinutes(int m)
    {
        // When idle with no time left, the ring scale starts over from zero.
        if(!tRun&&tLeft<=TimeSpan.Zero)timerDuration=0;
        // Running sessions are extended through tEnd; paused or idle ones through tLeft.
        if(tRun)tEnd=tEnd.AddMinutes(m);
        else tLeft+=TimeSpan.FromMinutes(m);
        // The ring scale is the larger of the old scale plus the added seconds and the current
        // remaining time. Example: idle +5 gives 300 s; then +10 while paused gives tLeft 15 min
        // and a scale of 900 s.
        timerDuration=Math.Max(timerDuration+(m*60),tRun?(tEnd-DateTime.Now).TotalSeconds:tLeft.TotalSeconds);
        TimerTick();
    }
    /// <summary>
    /// Pauses a running timer or resumes one with time left. When idle with zero time it only
    /// refreshes the display.
    /// </summary>
    void ToggleTimer()
    {
        // Pausing stores the remaining time, floored at zero.
        if(tRun){tLeft=TimeSpan.FromTicks(Math.Max(0,(tEnd-DateTime.Now).Ticks));tRun=false;}
        else if(tLeft>TimeSpan.Zero){timerDuration=Math.Max(timerDuration,tLeft.TotalSeconds);tEnd=DateTime.Now+tLeft;tRun=true;}
        TimerTick();
    }
    /// <summary>
    /// Runs every second from Slow and after every timer change. When the end time passes it stops,
    /// records any pending focus session, notifies, and plays a sound except in Gaming mode.
    /// </summary>
    void TimerTick()
    {
        if(tRun)
        {
            // Remaining time is always derived from tEnd while running, so missed ticks do not
            // drift.
            tLeft=tEnd-DateTime.Now;
            if(tLeft<=TimeSpan.Zero)
            {
                tRun=false;tLeft=TimeSpan.Zero;
                // A failed history write is logged and reported, but the session still counts as
                // finished.
                if(pendingFocusSession is var session&&session!=null){pendingFocusSession=null;try{ProductivityWorkspace.Shared.RecordPomodoro(session.Value.Started,session.Value.Minutes,false,true);}catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException){Trace.TraceWarning("Historique de concentration non enregistré ({0}).",ex.GetType().Name);MessageBox.Show("La session est terminée mais son historique n’a pas pu être enregistré.","LanraRio");}}
                Notify("Minuteur terminé !","Session de concentration");
                if(activityModes.Mode!=ActivityMode.Gaming)System.Media.SystemSounds.Asterisk.Play();
            }
        }
        // Minutes are not wrapped at 60: 1 h 5 min 30 s shows as "65:30".
        timerLbl.Text=$"{(int)tLeft.TotalMinutes:00}:{tLeft.Seconds:00}";
        timerStatus.Text=tRun?"Concentration en cours":tLeft>TimeSpan.Zero?"Prêt à reprendre":"Session de concentration";
        // The ring shows remaining time as a fraction of timerDuration, or 0 when no scale is set.
        timerRing.Remaining=timerDuration>0?tLeft.TotalSeconds/timerDuration:0;timerRing.InvalidateVisual();
        // The toggle button exists only after the timer page has been built once.
        if(timerToggleButton!=null){timerToggleButton.Content=tRun?"\uE769":"\uE768";timerToggleButton.ToolTip=tRun?"Mettre en pause":"Démarrer";AutomationProperties.SetName(timerToggleButton,(string)timerToggleButton.ToolTip);}
    }
    /// <summary>
    /// Shows six clips per page, newest first, and updates the count, page label and empty message.
    /// </summary>
    void RefreshClips()
    {
        // Example: 13 clips give a last page of (13-1)/6 = 2, and the label reads "1 / 3".
        clipboardPage=Math.Clamp(clipboardPage,0,Math.Max(0,(clips.Count-1)/6));
        clipList.Items.Clear();
        foreach(var text in clips.Skip(clipboardPage*6).Take(6))
        {
            var item=new DockPanel{MinHeight=28,LastChildFill=true};
            // Line breaks are flattened for display only; the Tag keeps the original text that
            // gets copied back.
            var copy=new TextBlock{Text="\uE8C8",FontFamily=new FontFamily(IconFont),Foreground=Glass(170),FontSize=14,Margin=new Thickness(12,0,2,0),VerticalAlignment=VerticalAlignment.Center};DockPanel.SetDock(copy,Dock.Right);item.Children.Add(copy);item.Children.Add(new TextBlock{Text=text.Replace("\r"," ").Replace("\n"," ").Trim(),TextTrimming=TextTrimming.CharacterEllipsis,Foreground=Brushes.White,FontSize=12,VerticalAlignment=VerticalAlignment.Center});
            var listItem=new ListBoxItem{Content=item,Tag=text,Foreground=Brushes.White,ToolTip="Copier ce texte"};AutomationProperties.SetName(listItem,text);clipList.Items.Add(listItem);
        }
        // The count is shown against the configured maximum, and the page label never drops below
        // "1 / 1".
        clipboardCount.Text=$"{clips.Count}/{S.ClipMax}";clipboardPageLabel.Text=$"{clipboardPage+1} / {Math.Max(1,(clips.Count+5)/6)}";
        clipboardEmpty.Visibility=clips.Count==0?Visibility.Visible:Visibility.Collapsed;
    }
    // --- boucle rapide (~30 FPS) : interactions, animation et texte compact ---
    double ExpandedHeight(double width){var usableWidth=Math.Max(1,(width-28)/Math.Max(1,body.Columns));double tallest=0;foreach(UIElement child in body.Children){child.Measure(new Size(usableWidth,double.PositiveInfinity));tallest=Math.Max(tallest,child.DesiredSize.Height);}return Math.Max(S.ExpandedH,Math.Ceiling(tallest*Math.Ceiling(body.Children.Count/(double)Math.Max(1,body.Columns))+48));}
    /// <summary>
    /// Runs every 33 ms. Each tick decides expansion and notification state, computes and animates
    /// the target size, keeps the window anchored, and toggles the header and body elements.
    /// </summary>
    void Tick(object sender,EventArgs e)
    {
        var h=new WindowInteropHelper(this).Handle;bool over;
        // The hover zone extends 8 px beyond the window on each side, so the edge does not
        // flicker.
        if(Native.GetCursorPos(out var p)&&Native.GetWindowRect(h,out var r))over=p.X>=r.L-8&&p.X<=r.R+8 && p.Y>=r.T-8 && p.Y<=r.B+8;else over=false;
        // Hover suppression set by unpinning or Escape ends as soon as the cursor leaves.
        if(!over)suppressHoverUntilExit=false;
        // && binds tighter than ||: the window expands when pinned, when the notes have keyboard
        // focus, or when hovered with ExpandOnHover on, outside Gaming and without suppression.
        bool exp=pinned||(notes.IsKeyboardFocused||(S.ExpandOnHover&&activityModes.Mode!=ActivityMode.Gaming)&&over&&!suppressHoverUntilExit);
        var now=DateTime.Now;bool notif=S.NotifyEnabled&&activityModes.Mode!=ActivityMode.Gaming&&now<notificationUntil;
        // The battery is hidden on narrow windows and while a notification is shown.
        battery.Visibility=S.ShowBattery&&Width>=180&&!notif?Visibility.Visible:Visibility.Collapsed;
        // Gaming and Developer modes widen the collapsed pill to fit their longer compact text.
        double minDynamicWidth=activityModes.Mode==ActivityMode.Gaming?340:activityModes.Mode==ActivityMode.Developer?260:0;
        // Example: Gaming, TextScale 1.2, CollapsedW 200 gives max(200, 408) = 408; a notification
        // adds 140, giving 548.
        double baseW=activityModes.Mode==ActivityMode.Normal?S.CollapsedW:Math.Max(S.CollapsedW,minDynamicWidth*S.TextScale);
        double w=exp?S.ExpandedW:notif?baseW+140:baseW;
        // Ne pas dépasser la largeur de l'écran, convertie des pixels physiques en unités WPF.
        var dpi=VisualTreeHelper.GetDpi(this);
        // display.Width is in physical pixels; dividing by the DPI scale gives WPF units. For
        // example 1920 px at 150 % gives 1280.
        w=Math.Min(w,display.Width/dpi.DpiScaleX);
        // Height is capped to the monitor height below the top offset, but never below 24.
        double maxHeight=Math.Max(24,display.Height/dpi.DpiScaleY-S.TopOffset);
        // The expanded height is measured at the width the window will have when expanded. It is
        // the tallest body child times the number of rows plus 48, and at least ExpandedH.
        double expandedHeight=Math.Min(ExpandedHeight(Math.Min(S.ExpandedW,display.Width/dpi.DpiScaleX)),maxHeight);
        double ht=exp?expandedHeight:notif?S.CollapsedH+30:S.CollapsedH;
        // Ne pas dépasser la hauteur de l'écran sous la marge supérieure.
        ht=Math.Min(ht,maxHeight);
        // Animations start only when the target moves by more than 0.1, so calling this every tick
        // does not restart them.
        if(Math.Abs(w-targetW)>.1||Math.Abs(ht-targetH)>.1)
        {
            targetW=w;targetH=ht;
            // Duration is 32/Speed ms, clamped to 80–640 ms, or 0 with ReduceMotion. Speed 0.1
            // gives 320 ms; Speed 1 gives 32, raised to 80.
            var dur=TimeSpan.FromMilliseconds(S.ReduceMotion?0:Math.Clamp(32/S.Speed,80,640));
            var ease=new CubicEase{EasingMode=exp?EasingMode.EaseOut:EasingMode.EaseInOut};
            BeginAnimation(WidthProperty,new DoubleAnimation(Width,w,dur){EasingFunction=ease});
            BeginAnimation(HeightProperty,new DoubleAnimation(Height,ht,dur){EasingFunction=ease});
        }
        // Re-anchoring on every tick keeps the chosen position while width and height animate.
        DesktopPlacement.SynchronizeSize(this);PlaceWindow();
        // prog is how far the current height has grown toward the expanded height. Example:
        // CollapsedH 36, expanded 336, Height 186 gives 0.5, so body opacity is 0.25.
        double prog=Math.Clamp((Height-S.CollapsedH)/Math.Max(1,expandedHeight-S.CollapsedH),0,1);
        // While collapsed with a notification the window is slightly taller, so the body is hidden
        // then even though prog is above zero. Clicks reach the body only past 80 % expansion.
        bool showContent=exp||(!notif&&prog>.02);
        body.Opacity=prog*prog;body.Visibility=showContent?Visibility.Visible:Visibility.Collapsed;bodyScroll.Visibility=showContent?Visibility.Visible:Visibility.Collapsed;body.IsHitTestVisible=exp&&prog>.8;
        // The 12-hour format uses "h:mm" plus the AM/PM designator; seconds are optional.
        var clockFormat=S.Use24h?"HH:mm":"h:mm";if(S.ShowSeconds)clockFormat+=":ss";if(!S.Use24h)clockFormat+=" tt";
        string miniText=CompactText();bool miniShouldShow=!exp&&!notif&&miniText.Length>0;
        // The header grows to 54 for a collapsed notification and otherwise stays at most 28,
        // never taller than the window minus 10.
        header.Height=Math.Min(notif&&!exp?54:28,Math.Max(14,Height-10));
        brandName.Visibility=exp&&Width>=440?Visibility.Visible:Visibility.Collapsed;
        settingsButton.Visibility=exp&&Width>=440?Visibility.Visible:Visibility.Collapsed;
        toastContent.Visibility=(notif&&!exp)?Visibility.Visible:Visibility.Collapsed;
        tabs.Visibility=exp?Visibility.Visible:Visibility.Collapsed;
        mini.Visibility=(miniShouldShow)?Visibility.Visible:Visibility.Collapsed;
        // The clock gives way to the compact text, to collapsed notifications, and to expanded
        // windows narrower than 600.
        clock.Visibility=S.ShowClock&&!miniShouldShow&&((!notif||exp)&&(!exp||Width>=600))?Visibility.Visible:Visibility.Collapsed;
        toast.Visibility=(notif&&!exp)?Visibility.Visible:Visibility.Collapsed;
        // When expanded, the clock gets half the width left beside the tabs, at least 40. It gets
        // no width while the compact text shows.
        clock.MaxWidth=exp?Math.Max(40,(Width-tabs.ActualWidth-150)/2):miniShouldShow?0:double.PositiveInfinity;
        // Text is only assigned when it changes, which avoids layout work 30 times a second.
        if(mini.Text!=miniText)mini.Text=miniText;
        var clockText=now.ToString(clockFormat)+(S.ShowDate&&exp&&Width>=600?"  "+now.ToString("ddd d MMM"):"");
        if(clock.Text!=clockText)clock.Text=clockText;
        // Le texte des notifications apparaît en fondu. Mettre a jour Opacity
        // a chaque image force inutilement WPF a recalculer l'arbre visuel,
        // meme lorsque l'animation est deja terminee.
        bool shouldShowToast=notif&&!exp;
        // Opacity animations start only on a visibility transition, not every tick.
        if(shouldShowToast!=toastVisible)
        {
            toastVisible=shouldShowToast;
            toast.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(toast.Opacity,shouldShowToast?1:0,TimeSpan.FromMilliseconds(S.ReduceMotion?0:180)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
        }
        bool shouldShowMini=!shouldShowToast&&!exp;
        // The compact text fades in or out only when its target state flips.
        if(shouldShowMini!=miniVisible)
        {
            miniVisible=shouldShowMini;
            mini.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(mini.Opacity,shouldShowMini?1:0,TimeSpan.FromMilliseconds(S.ReduceMotion?0:160)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
        }
        tabs.Opacity=showContent?prog:0;
        tabs.IsHitTestVisible=exp&&prog>.72;
        // Corners blend from a pill (half the collapsed height) to the configured radius. Example:
        // CollapsedH 36, CornerRadius 24, prog 0.5 gives 18 + 3 = 21.
        root.CornerRadius=new CornerRadius(S.CollapsedH/2+(S.CornerRadius-S.CollapsedH/2)*prog);
        // Changement de couleur uniquement sur transition notif / non-notif
        if(notif!=notificationBorderActive){notificationBorderActive=notif;root.BorderBrush=notif?acc:new LinearGradientBrush(Color.FromArgb(90,accentColor.R,accentColor.G,accentColor.B),Color.FromArgb(35,accentColor.R,accentColor.G,accentColor.B),90);}
        halo.CornerRadius=root.CornerRadius;
    }
    /// <summary>
    /// Gaming and Developer modes override CompactMode. In the default mode the order is: running
    /// timer, calendar text, playing media (mediaMini is empty when paused), then weather.
    /// </summary>
    public string CompactText()=>activityModes.Mode==ActivityMode.Gaming?GamingCompactText():
        activityModes.Mode==ActivityMode.Developer?(tLeft>TimeSpan.Zero?"Dev · "+timerLbl.Text:"Developer · Concentration"):
        S.CompactMode switch
        {
            "None"=>"",
            "Timer"=>tRun?"Minuteur "+timerLbl.Text:"",
            "Media"=>S.ShowMedia?mediaMini:"",
            "Weather"=>S.ShowWeather?weatherMini:"",
            _=>tRun?"Minuteur "+timerLbl.Text:
                S.CalendarCompact&&calendarCompanion.CompactText().Length>0?calendarCompanion.CompactText():
                S.ShowMedia&&mediaMini.Length>0?mediaMini:S.ShowWeather?weatherMini:""
        };
    // --- boucle lente (1 Hz) : média, CPU/RAM/batterie, minuteur, presse-papiers ---
    async void Slow()
    {
        // Activity, weather and calendar refresh before the guard, so they run every second even
        // while a previous media read is still pending. The rest runs only when no other pass is
        // active.
        UpdateActivity();_=RefreshWeatherAsync();
        if(page==5)calendarView?.RefreshAsync();
        // Slow is async void and awaits media calls, so a pass can outlast the one-second tick;
        // this flag prevents overlapping passes.
        if(refreshInProgress||closed)return;refreshInProgress=true;
        try
        {
            if(Native.GetSystemPowerStatus(out var powerStatus))
            {
                // A plug icon on mains power, a battery icon otherwise. Percentages above 100 are
                // omitted.
                battery.Text=(powerStatus.AC==1?"\uE945 ":"\uE850 ")+(powerStatus.Pct<=100?powerStatus.Pct+"%":"");
                battery.FontFamily=new FontFamily(IconFont);
                battery.ToolTip=powerStatus.AC==1?"Branché sur secteur":"Sur batterie";
                // Power-source changes notify only after the first full pass, so startup stays
                // silent.
                bool ac=powerStatus.AC==1;if(ac!=lastAC&&clipInit)Notify(ac?"Branché sur secteur":"Sur batterie","Alimentation");lastAC=ac;
            }
            // The CPU is sampled only when shown: Gaming, the Modes page, or the Stats card on an
            // interactive home page. Each NextValue measures since the previous call, so the first
            // sample after a pause covers the whole gap.
            if(activityModes.Mode==ActivityMode.Gaming||page==6||(S.ShowStats&&body.IsHitTestVisible&&page==0))
            {
                try
                {
                    // Clamped to 0–100. The same value drives the bar and the label.
                    if(cpuC==null){cpuUsage=null;cpu.Text="CPU  indisponible";}
                    else{cpuUsage=Math.Clamp(cpuC.NextValue(),0,100);cpu.Text=$"CPU  {(cpuBar.Value=cpuUsage.Value):0}%";}
                }
                catch(InvalidOperationException ex)
                {
                    cpuUsage=null;cpu.Text="CPU  indisponible";
                    Trace.TraceWarning(ex.Message);
                }
            }
            // The structure's length field must be set before calling GlobalMemoryStatusEx.
            var ms=new Native.MEM{Len=(uint)Marshal.SizeOf<Native.MEM>()};
            // RAM is read in the same cases as the CPU, except that any page counts when Stats is
            // on and the body is interactive.
            if(activityModes.Mode==ActivityMode.Gaming||page==6||(S.ShowStats&&body.IsHitTestVisible))
            {
                if(Native.GlobalMemoryStatusEx(ref ms))
                {
                    ramUsage=ms.Load;ramBar.Value=ms.Load;ram.Text=$"RAM  {ms.Load}%";
                }
                else
                {
                    ramUsage=null;ram.Text="RAM  indisponible";
                    Trace.TraceWarning("Mesure de la mémoire indisponible.");
                }
            }
            TimerTick();UpdateActivityText();UpdateGamingOverlay();
            // Clipboard polling — only read text data
            if(S.ClipEnabled)
            {
                try
                {
                    // Only text is read. New non-blank text moves to the front, its earlier copy
                    // is removed, and the list is trimmed to ClipMax. Example: ClipMax 3, [b,a,c],
                    // copying a gives [a,b,c]; copying d gives [d,a,b].
                    if(Clipboard.ContainsText())
                    {
                        var t=Clipboard.GetText();
                        // Text equal to lastClip, including text copied back from the list, is
                        // ignored.
                        if(!string.IsNullOrWhiteSpace(t)&&t!=lastClip)
                        {
                            lastClip=t;
                            // Removing first means the same text never appears twice.
                            clips.Remove(t);
                            clips.Insert(0,t);
                            while(clips.Count>S.ClipMax)clips.RemoveAt(clips.Count-1);
                            if(page==2)RefreshClips();
                            if(clipInit)Notify("Texte ajouté à votre historique","Presse-papiers");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Read failures are only logged; the next pass tries again.
                    Trace.TraceWarning("Lecture du presse-papiers impossible : "+ex.Message);
                }
            }
            // The media read runs inside RefreshMediaAsync, which stores the returned string as
            // mediaMini and logs any exception instead of letting it escape.
            await RefreshMediaAsync(async()=>{
                var s=S.ShowMedia?mgr?.GetCurrentSession():null;
                // Also taken when the media widget is off, so no session is queried then.
                if(s==null)
                {
                    title.Text="Aucun média";artist.Text="";
                    albumArt.Source=null;albumArt.Visibility=Visibility.Collapsed;
                    foreach(var b in mediaButtons)b.IsEnabled=false;mediaPosition.IsEnabled=false;mediaPosition.Visibility=mediaTime.Visibility=Visibility.Collapsed;waveform.Visibility=Visibility.Collapsed;mediaTime.Text="";artworkTrack="";return "";
                }
                // The window may close during the await; stopping here avoids touching controls
                // afterwards.
                var m=await s.TryGetMediaPropertiesAsync();if(closed)return "";
                title.Text=m.Title;artist.Text=m.Artist;
                // Compact media text appears only while playing.
                var pb=s.GetPlaybackInfo();var controls=pb.Controls;bool playing=pb.PlaybackStatus==GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                string nextMini=playing?"♪ "+m.Title:"";
                // Each button is enabled from the session capability matching its tooltip.
                foreach(var b in mediaButtons)b.IsEnabled=(string)b.ToolTip switch{"Piste précédente"=>controls.IsPreviousEnabled,"Piste suivante"=>controls.IsNextEnabled,_=>controls.IsPlayPauseToggleEnabled};
                // Set so the slider updates below do not send a seek back to the player. If an
                // exception occurs, RefreshMediaAsync clears it.
                var timeline=s.GetTimelineProperties();updatingMediaPosition=true;
                // Maximum is at least 1 s, so a zero-length track never gives an empty slider
                // range.
                mediaPosition.Maximum=Math.Max(1,timeline.EndTime.TotalSeconds);mediaPosition.Value=Math.Clamp(timeline.Position.TotalSeconds,0,mediaPosition.Maximum);mediaPosition.IsEnabled=controls.IsPlaybackPositionEnabled;mediaPosition.Visibility=mediaTime.Visibility=Visibility.Visible;waveform.Visibility=Visibility.Visible;waveform.Progress=mediaPosition.Value/Math.Max(1,mediaPosition.Maximum);waveform.InvalidateVisual();
                updatingMediaPosition=false;mediaTime.Text=$"{(int)timeline.Position.TotalMinutes:00}:{timeline.Position.Seconds:00} / {(int)timeline.EndTime.TotalMinutes:00}:{timeline.EndTime.Seconds:00}";
                // Artwork is reloaded only when title+artist changes. Thumbnails over 5 MiB (5 ×
                // 1024 × 1024 bytes) are skipped.
                if(artworkTrack!=m.Title+m.Artist)
                {
                    artworkTrack=m.Title+m.Artist;albumArt.Source=null;albumArt.Visibility=Visibility.Collapsed;
                    if(m.Thumbnail!=null)
                    {
                        using var st=await m.Thumbnail.OpenReadAsync();
                        // Larger thumbnails leave the art hidden and the placeholder glyph
                        // visible.
                        if(st.Size<=5242880)
                        {
                            using var reader=new Windows.Storage.Streams.DataReader(st);await reader.LoadAsync((uint)st.Size);
                            var bytes=new byte[st.Size];
                            reader.ReadBytes(bytes);
                            // OnLoad decodes fully before the stream is disposed, and Freeze makes
                            // the bitmap immutable. The image is decoded at 88 px wide.
                            using var memory=new MemoryStream(bytes);var img=new BitmapImage();img.BeginInit();img.CacheOption=BitmapCacheOption.OnLoad;img.DecodePixelWidth=88;img.StreamSource=memory;img.EndInit();img.Freeze();albumArt.Source=img;albumArt.Visibility=Visibility.Visible;
                        }
                    }
                }
                playBtn.Content=playing?"\uE769":"\uE768";
                // Notification de changement de piste
                if(playing&&m.Title!=lastTitle&&lastTitle!="")Notify("♪ "+m.Title);
                // lastTitle changes only while playing, so a paused track change is noticed once
                // playback resumes. The first track ever seen raises no notification.
                if(playing)lastTitle=m.Title;
                return nextMini;
            });
            // After the window closes, clipInit is left unchanged.
            if(closed)return;
            // From here on, clipboard and power changes raise notifications.
            clipInit=true;
        }
        finally{refreshInProgress=false;}
    }
    /// <summary>
    /// Runs a media read and stores its compact text unless the window has closed. Any exception is
    /// logged and clears updatingMediaPosition, so seeking is not left blocked.
    /// </summary>
    async Task RefreshMediaAsync(Func<Task<string>> read)
    {
        // mediaMini keeps its previous value when the read throws.
        try{var value=await read();if(!closed)mediaMini=value;}
        catch(Exception ex){updatingMediaPosition=false;Trace.TraceWarning("Lecture du média impossible : "+ex.Message);}
    }
    /// <summary>
    /// True when another window is in the foreground and covers this island's whole monitor, within
    /// 2 px on each side.
    /// </summary>
    bool IsFullscreenApp()
    {
        // No foreground window, or the island itself, never counts as fullscreen.
        var fg=Native.GetForegroundWindow();if(fg==IntPtr.Zero||fg==new WindowInteropHelper(this).Handle)return false;
        var sb=new System.Text.StringBuilder(64);Native.GetClassName(fg,sb,64);string cls=sb.ToString();
        // The desktop and taskbar window classes are excluded, since the desktop covers the screen
        // without being an application.
        if(cls=="Progman"||cls=="WorkerW"||cls=="Shell_TrayWnd")return false;
        if(!Native.GetWindowRect(fg,out var wr))return false;
        // Compared against the island's monitor, not the foreground window's own monitor.
        return wr.L<=display.Left+2&&wr.T<=display.Top+2&&wr.R>=display.Left+display.Width-2&&wr.B>=display.Top+display.Height-2;
    }
}
