using System;
using System.Windows;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WineScore.App.Services;
using WineScore.App.ViewModels;
using WineScore.Data;
using Wpf.Ui.Appearance;

namespace WineScore.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// This name must stay identical in every build. If it changes, an older and a newer copy would
    /// not see each other and could open the same database together.
    /// </summary>
    private const string SingleInstanceMutexName = "WineScore.App.SingleInstance-9C1B7B2E-9C5B-4C4E-9C36-2E6E6A6F6B2A";
    private Mutex? _singleInstanceMutex;
    public IServiceProvider Services { get; }

    public App()
    {
        // The licence must be set before any QuestPDF document is generated.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

        var services = new ServiceCollection();
        ConfigureServices(services);
        // The provider is built in the constructor, so it already exists when OnStartup resolves
        // services.
        Services = services.BuildServiceProvider();
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Fyzická cesta k databázi se řeší v AppPaths. Starší umístění ve složce aplikace
        // se jednorázově převede přes AppPaths.MigrateFromLegacyLocationIfNeeded.
        AppPaths.MigrateFromLegacyLocationIfNeeded(
            System.IO.Path.Combine(AppContext.BaseDirectory, "winescore.sqlite"));

        // Factory (ne scoped DbContext): každá operace a každé otevřené okno dostane svůj vlastní
        // DbContext.
        services.AddDbContextFactory<WineScoreDbContext>(options =>
            options.UseSqlite($"Data Source={AppPaths.DatabasePath}"),
            ServiceLifetime.Singleton);

        services.AddSingleton<AppSettingsService>();
        services.AddSingleton<DatabaseBackupService>();
        // MainViewModel and MainWindow are singletons, so there is exactly one main window per
        // process.
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Jedna instance = jedno DB spojení. Druhý proces by se připojil ke stejné DB.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out bool createdNew);
        if (!createdNew)
        {
            // The native box needs no WPF window or theme, and MB_TOPMOST with MB_SETFOREGROUND
            // keeps it from hiding behind the running copy.
            NativeMessageBox(
                "WineScore je již spuštěný. Současně může běžet pouze jedna instance programu, " +
                "jinak by mohlo dojít k poškození nebo neaktuálnosti dat.\n\n" +
                "Přepněte se prosím na již otevřené okno programu.",
                "WineScore");
            // This process does not own the mutex. Clearing the field keeps OnExit from calling
            // ReleaseMutex on it, which would throw.
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            // Return right after Shutdown so the second copy never migrates, seeds or opens the
            // database.
            Shutdown();
            return;
        }

        // Konzistentní vzhled po celou dobu spuštění.
        ApplicationThemeManager.Apply(ApplicationTheme.Light, Wpf.Ui.Controls.WindowBackdropType.Mica, updateAccent: true);
        // Barva zvýraznění — zlatá (sjednoceno s úvodní stránkou), pevná hodnota.
        ApplicationAccentColorManager.Apply(
            System.Windows.Media.Color.FromRgb(0xC9, 0xA0, 0x4E),
            ApplicationTheme.Light,
            false,
            false);

        // Kontrola integrity proběhne ještě před Migrate(): pokud je databáze poškozená,
        // obnoví se poslední funkční záloha, takže Migrate i seed už pracují s neporušenou databází.
        var recovery = DatabaseIntegrityGuard.RecoverIfCorrupted();

        using (var context = Services.GetRequiredService<IDbContextFactory<WineScoreDbContext>>().CreateDbContext())
        {
            context.Database.Migrate();
            // WAL nastaven hned po migraci.
            context.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
        }

        // Doplnění výchozích dat při prvním spuštění z přibaleného snímku
        // (SeedData/winescore.seed.sqlite, součást instalátoru). Jen v dosud neosazené DB.
        if (LookupSeeder.IsUnseeded(AppPaths.DatabasePath))
        {
            // The snapshot is resolved from the install folder, not from the user data folder
            // where the database lives.
            var snapshot = System.IO.Path.Combine(AppContext.BaseDirectory, "SeedData", "winescore.seed.sqlite");
            LookupSeeder.SeedFromBundledSnapshot(AppPaths.DatabasePath, snapshot);
        }

        // Okno až po migraci, jinak se může ptát databáze ještě předtím, než existují tabulky.
        var mainWindow = Services.GetRequiredService<MainWindow>();
        // The window is shown before the recovery notice so the notice has a visible owner.
        mainWindow.Show();
        // Registered once the window is up: a failure before it still ends the start instead of
        // leaving a process with no window.
        GlobalExceptionHandler.Register(this);

        // Obnova poškozené DB se musí sdělit hned na startu aplikace.
        if (recovery.Recovered)
            ShowRecoveryNotice(mainWindow, recovery);

        // Spuštění zálohovací služby.
        Services.GetRequiredService<DatabaseBackupService>();
    }

    private static void NativeMessageBox(string text, string caption)
    {
        // The combined flags are 0 | 0x30 | 0x40000 | 0x10000 = 0x50030 (327728).
        MessageBoxW(System.IntPtr.Zero, text, caption, MB_OK | MB_ICONWARNING | MB_TOPMOST | MB_SETFOREGROUND);
    }

    private static void ShowRecoveryNotice(Window owner, DatabaseIntegrityGuard.RecoveryResult recovery)
    {
        // A null label means no usable backup was found and the database was created empty.
        var message = recovery.BackupUsedLabel != null
            ? "Databázi se nepodařilo načíst (byla poškozená nebo neúplná). Byla automaticky obnovena poslední funkční záloha (" +
              recovery.BackupUsedLabel + ").\n\nPůvodní soubor byl pro kontrolu uložen jako:\n" + recovery.BadFilePath
            : "Databázi se nepodařilo načíst (byla poškozená nebo neúplná) a nenašla se žádná použitelná automatická záloha. " +
              "Byla založena nová prázdná databáze.\n\nPůvodní soubor byl pro kontrolu uložen jako:\n" + recovery.BadFilePath;
        System.Windows.MessageBox.Show(owner, message, "WineScore", System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Backups are stopped before the mutex is freed, so a newly started copy cannot overlap
        // with a backup still writing.
        Services.GetService<DatabaseBackupService>()?.Dispose();
        // Only the owner may release the mutex, and that must happen on the thread that created
        // it. OnExit runs on the same UI thread as OnStartup.
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }

    // MB_OK=0 (jen potvrdit), MB_ICONWARNING=48, MB_TOPMOST=262144, MB_SETFOREGROUND=65536.
    private const uint MB_OK = 0x0000_0000;
    private const uint MB_ICONWARNING = 0x0000_0030;
    private const uint MB_TOPMOST = 0x0004_0000;
    private const uint MB_SETFOREGROUND = 0x0001_0000;

    /// <summary>
    /// CharSet.Unicode matches the W (UTF-16) variant of MessageBox.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(System.IntPtr hWnd,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string text,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string caption,
        uint type);
}
