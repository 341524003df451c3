/* Writes the Paradox test tables with Debian's pxlib (apt-get install pxlib-dev):
 *   gcc make_paradox_tables.c -o make_paradox_tables -lpx && ./make_paradox_tables
 * Paradox/Fixture.DB: 120 records over several 2 KiB data blocks, every 7th record empty.
 * Legacy/*.DB: the older program's export that LegacyImportService reads.
 * PX_delete is not called: it frees the field array, which here lives on the stack. */
#include <paradox.h>
#include <stdio.h>
#include <string.h>

static pxdoc_t *create(const char *path, pxfield_t *fields, int count)
{
    pxdoc_t *doc = PX_new();
    if (PX_create_file(doc, fields, count, path, pxfFileTypNonIndexDB) < 0) { perror(path); return NULL; }
    PX_set_parameter(doc, "targetencoding", "CP1250");
    PX_set_parameter(doc, "inputencoding", "UTF-8");
    return doc;
}

static void put_texts(pxdoc_t *doc, pxfield_t *fields, int count, const char **values)
{
    char data[512] = {0};
    int offset = 0;
    for (int i = 0; i < count; i++) {
        if (values[i]) PX_put_data_alpha(doc, data + offset, fields[i].px_flen, (char *)values[i]);
        offset += fields[i].px_flen;
    }
    PX_put_record(doc, data);
}

static void text_table(const char *path, pxfield_t *fields, int count, const char **rows, int rowCount)
{
    pxdoc_t *doc = create(path, fields, count);
    for (int r = 0; r < rowCount; r++) put_texts(doc, fields, count, rows + r * count);
    PX_close(doc);
}

int main(void)
{
    pxfield_t fixture[] = {
        {"Nazev", pxfAlpha, 20, 0}, {"Pocet", pxfShort, 2, 0}, {"Cislo", pxfLong, 4, 0},
        {"Castka", pxfNumber, 8, 0}, {"Datum", pxfDate, 4, 0}, {"Aktivni", pxfLogical, 1, 0}};
    pxdoc_t *doc = create("Paradox/Fixture.DB", fixture, 6);
    for (int i = 0; i < 120; i++) {
        char data[64] = {0}, name[32];
        if (i % 7 != 0) {
            snprintf(name, sizeof name, "Řádek %d", i);
            PX_put_data_alpha(doc, data, 20, name);
            PX_put_data_short(doc, data + 20, 2, (short)(i - 60));
            PX_put_data_long(doc, data + 22, 4, i * 100000 - 5);
            PX_put_data_double(doc, data + 26, 8, (i - 60) * 1.25);
            /* Days from 1 January of year 1 (day 1): 738960 is 15 March 2024. */
            PX_put_data_long(doc, data + 34, 4, 738960 + i);
            PX_put_data_byte(doc, data + 38, 1, (char)(i % 2 == 0 ? 1 : 0));
        }
        PX_put_record(doc, data);
    }
    PX_close(doc);

    pxfield_t obce[] = {{"Obec", pxfAlpha, 10, 0}, {"Nazev", pxfAlpha, 40, 0}};
    const char *obceRows[] = {"MIK", "Mikulov", "VAL", "Valtice", NULL, "Bez kódu", "BRE", "Břeclav"};
    text_table("Legacy/Obce.DB", obce, 2, obceRows, 4);

    pxfield_t dodavatel[] = {{"Jmeno", pxfAlpha, 40, 0}, {"Obec", pxfAlpha, 10, 0}, {"Adresa", pxfAlpha, 40, 0},
        {"Telefon", pxfAlpha, 20, 0}, {"E-mail", pxfAlpha, 40, 0}};
    const char *dodavatelRows[] = {
        "Jan Novák", "MIK", "Náměstí 1", "777111222", "jan@vino.cz",
        " jan novák ", "VAL", NULL, NULL, NULL,
        NULL, "MIK", NULL, NULL, NULL,
        "Petr Svoboda", "VAL", NULL, NULL, NULL,
        "Eva Malá", "XXX", NULL, NULL, NULL,
        "Karel Dvořák", "MIK", NULL, NULL, NULL};
    text_table("Legacy/Dodavatel.DB", dodavatel, 5, dodavatelRows, 6);

    pxfield_t degustator[] = {{"Jmeno", pxfAlpha, 40, 0}, {"Obec", pxfAlpha, 40, 0}, {"PSC", pxfAlpha, 10, 0}};
    const char *degustatorRows[] = {
        "Anna Bílá", "Mikulov", "69201",
        "Josef Černý", "Lednice", "69144",
        "anna bílá", "Mikulov", NULL,
        NULL, "Lednice", NULL};
    text_table("Legacy/Degustator.DB", degustator, 3, degustatorRows, 4);

    pxfield_t vzorky[] = {{"Cislo", pxfAlpha, 10, 0}, {"Poznamka", pxfAlpha, 60, 0}};
    const char *vzorkyRows[] = {"1", "Barrique", "2", "barrique", "3", NULL, "4", "Sur lie", "5", NULL};
    text_table("Legacy/Vzorky.DB", vzorky, 2, vzorkyRows, 5);
    return 0;
}
