/*
 * Checks that ParadoxTable reads a real Paradox file: it opens the fixture table, checks its
 * header (record count, field names in file order, field lookup), then walks every record and
 * compares each typed getter against a formula of the record index. The blank records read as null
 * in every getter, and the string getter gives a fixed text form of dates and decimals.
 */
using WineScore.Paradox;

namespace WineScore.Tests;

public class ParadoxTableTests
{
    // TestData/make_paradox_tables.c wrote Fixture.DB with Debian's pxlib: a Paradox 7 table of 120
    // records over three 2 KiB data blocks, every 7th record left empty.
    [Fact]
    public void ReadsAGenuineTableValueByValue()
    {
        using var table = ParadoxTable.Open(Path.Combine(AppContext.BaseDirectory, "TestData", "Paradox", "Fixture.DB"));

        Assert.Equal(120, table.RecordCount);
        Assert.Equal(["Nazev", "Pocet", "Cislo", "Castka", "Datum", "Aktivni"], table.FieldNames);
        // A field name given in lower case is still found, so field lookup ignores case;
        // GetInt("cislo") below relies on the same thing.
        Assert.True(table.HasField("castka"));

        var records = table.Records.ToList();
        Assert.Equal(120, records.Count);
        for (var i = 0; i < records.Count; i++)
        {
            var r = records[i];
            // Record 0 is one of the blank records as well, since 0 % 7 == 0, so the first record
            // tests the all-null path.
            if (i % 7 == 0)
            {
                Assert.Null(r.GetString("Nazev"));
                Assert.Null(r.GetInt("Pocet"));
                Assert.Null(r.GetInt("Cislo"));
                Assert.Null(r.GetDecimal("Castka"));
                Assert.Null(r.GetDate("Datum"));
                Assert.Null(r.GetBool("Aktivni"));
                continue;
            }

            Assert.Equal($"Řádek {i}", r.GetString("Nazev"));
            // For i = 1 this gives Pocet -59, Cislo 99995 and Castka -73.75; the largest Cislo, at
            // i = 119, is 11899995, which fits in an int.
            Assert.Equal(i - 60, r.GetInt("Pocet"));
            Assert.Equal(i * 100000 - 5, r.GetInt("cislo"));
            Assert.Equal((i - 60) * 1.25m, r.GetDecimal("Castka"));
            Assert.Equal(new DateTime(2024, 3, 15).AddDays(i), r.GetDate("Datum"));
            Assert.Equal(i % 2 == 0, r.GetBool("Aktivni"));
        }

        // Record 1's date is 2024-03-15 plus one day. GetString gives it as yyyy-MM-dd, and gives
        // (1 - 60) * 1.25 with a dot as the decimal separator.
        Assert.Equal("2024-03-16", records[1].GetString("Datum"));
        Assert.Equal("-73.75", records[1].GetString("Castka"));
        // A field name the table lacks throws rather than reading as null, so a null means an
        // empty value and never a typo.
        Assert.Throws<ArgumentException>(() => records[1].GetString("Neni"));
    }
}
