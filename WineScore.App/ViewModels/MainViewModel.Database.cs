/*
 * Moves samples off a table and maintains the SQLite database file: finding its path,
 * checkpointing the WAL, migrating, rebuilding it from the bundled seed, and importing legacy
 * staging data. Each operation opens its own short-lived context from _dbContextFactory rather
 * than sharing one. Deallocation changes the in-memory sample collections and the database
 * together while holding _committeeMutationLock. It then raises change notifications for the
 * derived counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using WineScore.App.Services;
using WineScore.Data;
using WineScore.Data.Entities;

namespace WineScore.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private string? labelPrinterName;

    [ObservableProperty]
    private string? labelPrinterSizePresetName;

    /// <summary>
    /// Vrátí vybrané vzorky ze stolu zpět mezi nepřidělené. Hodnocení zapsaná k těmto vzorkům se smažou.
    /// </summary>
    [RelayCommand]
    private async Task DeallocateSamplesAsync(IEnumerable<Sample> samples)
    {
        var toDeallocate = samples.ToList();
        var sampleIdsToCheck = toDeallocate.Select(s => s.Id).ToList();
        // Taken before the first await, so the colour reset below reaches the table the samples
        // left even if the user selects another table meanwhile.
        var committee = SelectedCommittee;
        int scoredCount;
        await using (var checkDb = await _dbContextFactory.CreateDbContextAsync())
        {
            // The count only drives the confirmation prompt. For example, 3 scored samples produce
            // the plural message "3 z vybraných vzorků…", and zero skips the prompt entirely.
            scoredCount = await checkDb.Scores.CountAsync(s => sampleIdsToCheck.Contains(s.SampleId));
        }
        // Any answer other than Yes returns before the lock is taken and before anything is
        // changed.
        if (scoredCount > 0 && MessageBox.Show(
                scoredCount == 1
                    ? "Vybraný vzorek už má zapsané hodnocení - vynětím ze stolu o něj přijde. Pokračovat?"
                    : $"{scoredCount} z vybraných vzorků už má zapsané hodnocení - vynětím ze stolu o něj přijdou. Pokračovat?",
                "WineScore", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // The lock is acquired only after confirmation, so the modal dialog never holds it, and
        // the finally block always releases it.
        await _committeeMutationLock.WaitAsync();
        var anyScoreDeleted = false;
        try
        {
            // The next selection is picked while the removed samples are still in the view, before
            // the loop below takes them out of AllocatedSamples.
            var nextSelection = PickNextAfterRemoval(AllocatedSamplesView, toDeallocate);
            foreach (var sample in toDeallocate)
            {
                sample.CommitteeId = null;
                sample.Committee = null;
                AllocatedSamples.Remove(sample);
                UnallocatedSamples.Add(sample);
            }

            // The in-memory Sample objects are not tracked by this fresh context, so the rows are
            // loaded by id and changed here.
            await using var db = await _dbContextFactory.CreateDbContextAsync();
            foreach (var sample in await db.Samples.Where(s => sampleIdsToCheck.Contains(s.Id)).ToListAsync())
            {
                sample.CommitteeId = null;
            }

            // Scores are deleted in the same SaveChangesAsync call that clears CommitteeId, so the
            // unassignment and the score removal are committed together.
            var orphanScores = await db.Scores.Where(s => sampleIdsToCheck.Contains(s.SampleId)).ToListAsync();
            anyScoreDeleted = orphanScores.Count > 0;
            db.Scores.RemoveRange(orphanScores);
            await db.SaveChangesAsync();

            // Stůl, na kterém nezůstal žádný vzorek, přijde o ručně nastavenou barvu.
            // Only a table that had a manual colour and now has no sample in Samples loses it; a
            // table that still holds samples keeps its colour.
            if (committee is { ManualColor: { } } && !Samples.Any(s => s.CommitteeId == committee.Id))
            {
                committee.ManualColor = null;
                // A separate context persists the colour reset, and a committee row that no longer
                // exists is simply skipped.
                await using var colorDb = await _dbContextFactory.CreateDbContextAsync();
                var entity = await colorDb.Committees.FindAsync(committee.Id);
                if (entity is not null)
                {
                    entity.ManualColor = null;
                    await colorDb.SaveChangesAsync();
                }
            }

            // These counts derive from the sample collections, so bindings are told to re-read
            // them after the moves.
            OnPropertyChanged(nameof(AllocatedSampleCount));
            OnPropertyChanged(nameof(CommitteesWithSamplesCount));
            OnPropertyChanged(nameof(CommitteesWithoutSamplesCount));
            OnPropertyChanged(nameof(MaxSamplesPerTable));
            OnPropertyChanged(nameof(MinSamplesPerTable));
            NotifyTableColorCounts();
            // This call is not awaited, so the selection updates below run before the score rows
            // finish rebuilding.
            _ = RebuildCommitteeScoreRowsAsync();
            // The guard keeps an empty input from indexing an empty list; with no samples nothing
            // moves and no selection changes.
            if (toDeallocate.Count > 0)
            {
                SelectedUnallocatedSample = toDeallocate[0];
            }

            SelectedAllocatedSample = nextSelection;
        }
        finally
        {
            _committeeMutationLock.Release();
        }

        // The score overview reloads only when rows were actually deleted, and it runs after the
        // lock is released.
        if (anyScoreDeleted)
        {
            await LoadScoreOverviewAsync();
        }
    }

    /// <summary>Vrátí cestu k souboru databáze SQLite.</summary>
    public async Task<string> GetDatabaseFilePathAsync()
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // DataSource of the parsed connection string is the database file path.
        var connectionStringBuilder = new SqliteConnectionStringBuilder(db.Database.GetConnectionString());
        return connectionStringBuilder.DataSource;
    }

    /// <summary>Spustí WAL_CHECKPOINT (zapíše data v souborech s příponou -wal do databáze)</summary>
    public async Task CheckpointDatabaseAsync()
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // TRUNCATE mode copies the WAL contents into the main file and resets the -wal file to
        // zero length.
        await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);");
    }

    /// <summary>Aplikuje EF migrace na soubor databáze.</summary>
    public async Task MigrateDatabaseFileAsync()
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // MigrateAsync applies any pending migrations and creates the database if it does not
        // exist.
        await db.Database.MigrateAsync();
    }

    /// <summary>Smaže databázi, vytvoří nový soubor a naplní jej přibalenou šablonou. Licenční kód registrovaného pořadatele zůstane zachován.</summary>
    public async Task ReinitializeDatabaseAsync()
    {
        var dbPath = await GetDatabaseFilePathAsync();
        var seedPath = Path.Combine(AppContext.BaseDirectory, "SeedData", "winescore.seed.sqlite");

        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // The licence code is read before the file is deleted; only the first registered organizer
        // with a non-null code is kept.
        var preservedLicenseCode = await db.Organizers
            .Where(o => o.IsRegistered && o.LicenseCode != null)
            .Select(o => o.LicenseCode)
            .FirstOrDefaultAsync();

        // Clearing the pools closes pooled connections that would otherwise keep the file open and
        // block the deletes below.
        SqliteConnection.ClearAllPools();
        // The -wal and -shm side files are deleted too, so no leftover journal is paired with the
        // new file.
        foreach (var p in new[] { dbPath, dbPath + "-wal", dbPath + "-shm" })
        {
            if (File.Exists(p)) File.Delete(p);
        }

        // This scoped context is disposed before the seeder opens the file itself.
        await using (var recreateDb = await _dbContextFactory.CreateDbContextAsync())
        {
            await recreateDb.Database.MigrateAsync();
        }

        LookupSeeder.SeedFromBundledSnapshot(dbPath, seedPath);

        if (preservedLicenseCode is not null)
        {
            // A raw connection restores the licence as a new registered organizer with an empty
            // name, passing the code as a parameter.
            using var conn = new SqliteConnection("Data Source=" + dbPath);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO Organizers (Name, IsRegistered, LicenseCode) VALUES ('', 1, $license);";
            cmd.Parameters.AddWithValue("$license", preservedLicenseCode);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Spustí <see cref="LegacyStagingImporter"/> nad zadanou staging databází a po importu znovu načte dotčené seznamy.</summary>
    public async Task<LegacyStagingImportSummary> ImportLegacyStagingAsync(
        string stagingSqlitePath, bool importWinemakers, bool importDegustators, bool importNotes, Action<string>? log = null)
    {
        var summary = await LegacyStagingImporter.ImportAsync(
            stagingSqlitePath, _dbContextFactory, importWinemakers, importDegustators, importNotes, log);

        // Only the lists whose data the chosen import parts could change are reloaded.
        if (importWinemakers)
        {
            await ReloadWinemakersAsync();
        }
        if (importDegustators)
        {
            await ReloadDegustatorsAsync();
        }
        if (importNotes)
        {
            await ReloadNotesAsync();
        }

        return summary;
    }
}
