/*
 * Loads the main window's startup state from the database and switches the program between
 * licensed and free mode. InitializeAsync opens one context, fills the exhibition-year and
 * residual-sugar lists, creates a first year and an organizer row when none exist, copies the
 * organizer's label-printing settings into bound properties, and decides registration by verifying
 * the stored license code and its expiry. It then reloads the other lookup lists and selects the
 * last opened exhibition. ToggleLicenseAsync finds the organizer by the Id that InitializeAsync
 * stores, so it must run afterwards; it either releases the license or verifies a newly entered
 * code, saving to the database before updating bound properties.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WineScore.App.Services;
using WineScore.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using WineScore.App.Views;
using WineScore.Data;
using WineScore.Data.Entities;
using MessageBox = System.Windows.MessageBox;

namespace WineScore.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private enum ScoreOverviewSortMode
    {
        ByPoints,
        ByCommitteeDisplayOrder
    }
    public async Task InitializeAsync()
    {
        // The context lives for the whole method, and each SaveChangesAsync below writes through
        // it.
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Clearing first keeps a repeated call from duplicating entries; years are listed newest
        // first, so 2025 comes before 2024.
        ExhibitionYears.Clear();
        foreach (var y in await db.ExhibitionYears.OrderByDescending(y => y.Year).ToListAsync())
        {
            ExhibitionYears.Add(y);
        }

        // Seeding guarantees at least one year, which the final selection relies on when it falls
        // back to index 0.
        if (ExhibitionYears.Count == 0)
        {
            var newYear = new ExhibitionYear
            {
                Year = DateTime.Now.Year,
                Name = $"Výstava vín {DateTime.Now.Year}",
                Date = DateTime.Today,
                // Práh mladého vína – výchozí hodnota je aktuální kalendářní rok.
                YoungWineVintageThreshold = DateTime.Now.Year,
            };
            db.ExhibitionYears.Add(newYear);
            await db.SaveChangesAsync();
            ExhibitionYears.Add(newYear);
        }

        ResidualSugars.Clear();
        foreach (var rs in await db.ResidualSugars.OrderBy(s => s.SortOrder).ToListAsync())
        {
            ResidualSugars.Add(rs);
        }

        // Only the first organizer row is used; if there is none, a blank one is created and saved
        // so the Id read below refers to a stored row.
        var org = await db.Organizers.FirstOrDefaultAsync();
        if (org is null)
        {
            org = new Organizer();
            db.Organizers.Add(org);
            await db.SaveChangesAsync();
        }

        _organizerId = org.Id;
        LastLabelCopyCount = org.LastLabelCopyCount;
        SingleLabelOffsetTopMm = org.SingleLabelOffsetTopMm;
        SingleLabelOffsetLeftMm = org.SingleLabelOffsetLeftMm;
        SingleLabelFontSize = org.SingleLabelFontSize;
        UseLabelPrinter = org.UseLabelPrinter;
        LabelPrinterName = org.LabelPrinterName;
        LabelPrinterHeightMm = org.LabelPrinterHeightMm;
        LabelPrinterWidthMm = org.LabelPrinterWidthMm;
        LabelPrinterSizePresetName = org.LabelPrinterSizePresetName;
        // Registration needs both a verifiable code and an expiry still in the future; because the
        // comparison is strict, a code expiring at 10:00 UTC is already invalid at 10:00.
        var licenseOk = LicenseVerifier.TryVerify(org.LicenseCode, out var licensePayload) &&
                        licensePayload!.ExpiresAtUtc > DateTime.UtcNow;
        if (licenseOk)
        {
            // In licensed mode the name, address and municipality text come from the license
            // payload, not from the organizer row.
            OrganizerName = licensePayload!.Name;
            OrganizerAddress = licensePayload.Address ?? string.Empty;
            LicenseMunicipalityText = licensePayload.Municipality ?? string.Empty;
            LicenseExpiresAtUtc = licensePayload.ExpiresAtUtc;
        }
        else
        {
            // Without a valid license, the values stored on the organizer row are shown, and the
            // municipality comes from its Id instead of the license text.
            OrganizerName = org.Name;
            OrganizerAddress = org.Address ?? string.Empty;
            OrganizerMunicipalityId = org.MunicipalityId;
            LicenseMunicipalityText = string.Empty;
            LicenseExpiresAtUtc = null;
        }

        OrganizerIsRegistered = licenseOk;
        // The stored flag is written only when it disagrees, so an unchanged state needs no save;
        // losing the license also deletes the stored code, so an expired code is dropped on the
        // next start.
        if (org.IsRegistered != licenseOk)
        {
            org.IsRegistered = licenseOk;
            if (!licenseOk)
            {
                org.LicenseCode = null;
            }

            await db.SaveChangesAsync();
        }

        await ReloadWinemakersAsync();
        await ReloadWineTypesAsync();
        await ReloadGrapeVarietiesAsync();
        await ReloadWinePredicatesAsync();
        await ReloadMunicipalitiesAsync();
        await ReloadNotesAsync();
        await ReloadDegustatorsAsync();
        // Pri startu otevri vystavu, ktera byla otevrena naposledy. Pokud se vystava
        // s danym Id nenajde, pouzije se prvni v seznamu.
        SelectedExhibitionYear = ExhibitionYears.FirstOrDefault(y =>
            y.Id == _appSettingsService.Current.LastOpenedExhibitionYearId) 
            ?? ExhibitionYears[0];
    }

    /// <summary>
    /// Invertuje <see cref="OrganizerIsRegistered"/>: pokud je program odemcen licenci,
    /// vyzve k potvrzeni a uvolni ji (vrati Free rezim). Jinak otevre dialog pro zadani
    /// licencniho kodu, overi ho a ulozi udaje o poradateli.
    /// </summary>
    [RelayCommand]
    private async Task ToggleLicenseAsync()
    {
        // Reloads the organizer by the Id cached at startup; if that row is gone, the command does
        // nothing.
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var org = await db.Organizers.FindAsync(_organizerId);
        if (org is null)
        {
            return;
        }

        // Releasing clears the code and the license municipality in the database but leaves the
        // organizer's name and address untouched, so they remain editable.
        if (OrganizerIsRegistered)
        {
            if (MessageBox.Show(
                    "Skutečně uvolnit licenci a přejít do Free režimu?",
                    "WineScore",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            org.IsRegistered = false;
            org.LicenseCode = null;
            org.LicenseMunicipalityText = null;
            await db.SaveChangesAsync();
            LicenseMunicipalityText = string.Empty;
            LicenseExpiresAtUtc = null;
            OrganizerIsRegistered = false;
            MessageBox.Show(
                "Licence uvolněna, údaje o pořadateli lze znovu upravit.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var dialog = new LicenseCodeDialog { Owner = System.Windows.Application.Current.MainWindow };
        // Any result other than true, including closing the dialog, cancels without changes.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // An invalid code and an expired code are checked separately so each gets its own message;
        // the expiry date is shown in local time.
        if (!LicenseVerifier.TryVerify(dialog.LicenseCode, out var payload))
        {
            MessageBox.Show(
                "Neplatný licenční kód. Zkontrolujte, že jste zkopírovali celý kód včetně řádků BEGIN/END.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // This is the same strict rule as at startup, so an expiry equal to the current time is
        // rejected.
        if (payload!.ExpiresAtUtc <= DateTime.UtcNow)
        {
            MessageBox.Show(
                $"Platnost tohoto licenčního kódu skončila {payload.ExpiresAtUtc.ToLocalTime():d. M. yyyy}. Vyžádejte si prosím nový kód.",
                "WineScore",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // The database is saved before the bound properties change, so a save that throws leaves
        // the displayed state as it was.
        org.Name = payload.Name;
        org.Address = payload.Address;
        org.LicenseMunicipalityText = payload.Municipality;
        org.LicenseCode = dialog.LicenseCode;
        org.IsRegistered = true;
        await db.SaveChangesAsync();
        OrganizerName = org.Name;
        OrganizerAddress = org.Address ?? string.Empty;
        LicenseMunicipalityText = org.LicenseMunicipalityText ?? string.Empty;
        LicenseExpiresAtUtc = payload.ExpiresAtUtc;
        OrganizerIsRegistered = true;
        MessageBox.Show(
            "Licenční kód ověřen, program je odemčen.",
            "WineScore",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
