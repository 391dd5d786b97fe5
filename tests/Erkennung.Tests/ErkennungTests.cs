/*
 * Checks the recognition scores of persons, companies and contracts through Query.Erkenne, the
 * Distance values of the items, the text produced by Erklaere, and a JSON round trip of IItem
 * arrays. Shared fixtures are one person and one LGesellschaft. The helper methods build contracts
 * that differ only in policy number, policyholder, ID or insured person. The expected numbers
 * spell out the weights the tested code must yield, and Zahl reads numbers back out of an
 * explanation text so they can be compared with Erkenne and Distance.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Erkennung.Base;
using Erkennung.Gesellschaften;
using Erkennung.Personen;
using Erkennung.Vertraege;
using SimilaritySearch;

namespace Erkennung.Tests;

public class ErkennungTests
{
    static readonly Person Jonas = new("Jonas", "Hartmann", new DateTime(1977, 5, 28), "22087");
    static readonly LGesellschaft Allianz = new(1, "Allianz Versicherungs AG", "AZ", "Allianz", null, null);

    static Vertrag Vertrag(string pnr, Person? vn = null, decimal id = 1) =>
        new(pnr, Allianz, 1, "RLV", "Vorsorge", vn ?? Jonas, new DateTime(2014, 12, 19), id);

    static VpVertrag VpVertrag(Person vp, decimal id = 1) =>
        new("VP-123-321", Allianz, 1, "KFZ", "Mobilitaet", Jonas, new DateTime(2022, 10, 1), id, vp);

    [Fact]
    public void Personen_GleicheDaten_VollerMatch_FehlendeFelderFallenAusDenGewichten()
    {
        // Expects case and a trailing space in names to be ignored; the third argument true asks
        // for the normalized score.
        Assert.Equal(1f, Query.Erkenne(Jonas, new Person("jonas ", "HARTMANN", new DateTime(1977, 5, 28), "22087"), true), 4);
        // Ohne Geburtsdatum auf einer Seite zählen nur Namen und PLZ, normiert wieder voll.
        Assert.Equal(1f, Query.Erkenne(new Person("Jonas", "Hartmann", null, "22087"), Jonas, true), 4);
        // Unnormalized, the missing birth date drops its weight of 0.25, leaving 0.31 for the
        // surname, 0.23 for the first name and 0.21 for the postcode, which sum to 0.75.
        Assert.Equal(0.75f, Query.Erkenne(new Person("Jonas", "Hartmann", null, "22087"), Jonas), 4);
    }

    [Fact]
    public void Personen_ZuWenigRestgewicht_GibtNormiertNull()
    {
        // Only the postcode weight of 0.21 remains, and the normalized score is expected to be 0
        // rather than 1, so too small a remaining weight rejects the match.
        Assert.Equal(0f, Query.Erkenne(new Person(null, null, null, "22087"), Jonas, true));
        Assert.Equal(0.21f, Query.Erkenne(new Person(null, null, null, "22087"), Jonas, false), 4);
    }

    [Theory]
    [InlineData(1977, 5, 28, 1f)]
    [InlineData(1980, 5, 28, 0.6f)]
    [InlineData(1977, 1, 2, 0.3f)]
    [InlineData(1976, 12, 20, 0f)]
    public void Personen_GeburtsdatumStufen(int jahr, int monat, int tag, float erwartet)
    {
        var a = new Person(null, null, new DateTime(jahr, monat, tag), null);
        // Birth date weighs 0.25; the rows expect factor 1 for the same date, 0.6 for the same day
        // and month three years apart, 0.3 within the same year, and 0 for a date in the previous
        // year.
        Assert.Equal(erwartet * 0.25f, Query.Erkenne(a, Jonas), 4);
        // Runs in every theory row: dates 16 days apart across a year boundary are expected to
        // give factor 0.2.
        Assert.Equal(0.2f * 0.25f, Query.Erkenne(new Person(null, null, new DateTime(1977, 12, 20), null), new Person(null, null, new DateTime(1978, 1, 5), null)), 4);
    }

    [Theory]
    [InlineData("22087", 1f)]
    [InlineData("22085", 0.9f)]
    [InlineData("22011", 0.7f)]
    [InlineData("22*", 0.4f)]
    [InlineData("21087", 0f)]
    public void Personen_PostleitzahlStufen(string plz, float erwartet)
    {
        // Postcode weighs 0.21; the rows expect 1 for equal, 0.9 when only the last digit differs,
        // 0.7 when the first three digits match, 0.4 for the pattern 22*, and 0 when the second
        // digit differs.
        Assert.Equal(erwartet * 0.21f, Query.Erkenne(new Person(null, null, null, plz), Jonas), 4);
    }

    [Fact]
    public void Personen_PraefixWiegtMehrAlsEnthaltensein()
    {
        var jan = new Person("Jan", "Hartmann", null, null);
        float praefix = Query.Erkenne(new Person("Ja", "Hartmann", null, null), jan);
        float enthalten = Query.Erkenne(new Person("a", "Hartmann", null, null), jan);
        // The first-name weight of 0.23 is scaled by 0.8 when the query name is a prefix ("Ja" of
        // "Jan") and by 0.6 when it is only contained ("a").
        Assert.Equal(0.31f + 0.23f * 0.8f, praefix, 4);
        Assert.Equal(0.31f + 0.23f * 0.6f, enthalten, 4);
    }

    [Fact]
    public void Gesellschaften_BafinOderAgenturEntscheiden_SonstNamen()
    {
        // An equal second argument alone yields 1 despite different names; in the next line, one
        // shared list entry is enough.
        Assert.Equal(1f, Query.Erkenne(new SGesellschaft("Foo", "4711", null), new SGesellschaft("Bar", "4711", null), true));
        Assert.Equal(1f, Query.Erkenne(new SGesellschaft("Foo", null, ["A1", "B2"]), new SGesellschaft("Bar", null, ["B2"]), true));
        Assert.Equal(0.2f, Query.Erkenne(new SGesellschaft("Meier", "1", ["A1"]), new SGesellschaft("Maier", "2", ["B2"])) / 0.8f, 4);
        // Kurz- und Suchname der LGesellschaft zählen mit.
        var s = new SGesellschaft("Allianz", null, null);
        Assert.Equal(1f, Query.Erkenne(Allianz, s, true));
        Assert.Equal(0d, Allianz.Distance(s, true), 4);
        // Another LGesellschaft with a different ID and name but the same short name "AZ" is still
        // expected to match fully.
        Assert.Equal(1f, Query.Erkenne(Allianz, new LGesellschaft(9, "Allianz SE", "AZ", null, null, null), true));
    }

    [Fact]
    public void Vertraege_ErkenneUndDistanz_NormiertUndNicht()
    {
        var a = Vertrag("1234567890");
        var b = Vertrag("1234567890", id: 2);
        Assert.Equal(1f, Query.Erkenne(a, b, true), 4);
        Assert.Equal(0d, a.Distance(b), 4);
        var c = new Vertrag("1234567890", null, null, null, null, null, null, 3);
        // c carries only the policy number: unnormalized 0.68, yet a normalized distance of 0,
        // because fields missing on one side leave the normalized score full.
        Assert.Equal(0.68f, Query.Erkenne(a, c), 4);
        Assert.Equal(0d, a.Distance(c, true), 4);
        // Normalized distance is expected to be exactly 1 minus the normalized Erkenne score.
        Assert.Equal(1d - Query.Erkenne(a, Vertrag("1234567899"), true), a.Distance(Vertrag("1234567899"), true), 4);
        Assert.True(a.Distance(Vertrag("995987-662", new Person("Anna", "Krause", null, "22305"))) > 0.5);
    }

    [Fact]
    public void Vertraege_VpWirdGewichtet()
    {
        var tom = new Person("Tom", "Schmidt", new DateTime(2002, 7, 22), "20095");
        var anna = new Person("Anna", "Krause", new DateTime(1985, 11, 4), "22305");
        Assert.Equal(1f, Query.Erkenne(VpVertrag(tom), VpVertrag(tom, 2), true), 4);
        float ohneVp = Query.Erkenne(VpVertrag(tom), VpVertrag(anna), true);
        Assert.True(ohneVp < 0.9f, ohneVp.ToString());
        Assert.Equal(1d - ohneVp, VpVertrag(tom).Distance(VpVertrag(anna), true), 4);
        // Gegen einen einfachen Vertrag gelten die Vertragsgewichte ohne VP.
        Assert.Equal(1f, Query.Erkenne(VpVertrag(tom), new Vertrag("VP-123-321", Allianz, 1, "KFZ", "Mobilitaet", Jonas, new DateTime(2022, 10, 1), 2), true), 4);
    }

    [Fact]
    public void Vertraege_UnverwandteArten_Werfen()
    {
        // Mixing a Person with a Vertrag is expected to throw InvalidOperationException, both in
        // Erkenne and in Distance.
        Assert.Throws<InvalidOperationException>(() => Query.Erkenne(Jonas, Vertrag("1")));
        Assert.Throws<InvalidOperationException>(() => Vertrag("1").Distance(Jonas));
    }

    /// <summary>
    /// Takes the first number after "&lt;line&gt; = " in the explanation and parses it with the
    /// current culture, so the test expects the explanation to format numbers the same way.
    /// </summary>
    static float Zahl(string erklaerung, string zeile) =>
        float.Parse(Regex.Match(erklaerung, Regex.Escape(zeile) + @" = ([\d.,]+)").Groups[1].Value, CultureInfo.CurrentCulture);

    [Fact]
    public void Erklaere_ZahlenStimmenMitErkenneUndDistanz()
    {
        var a = Vertrag("1234567890");
        var b = Vertrag("1234567899", new Person("Jonas", "Hartmann", null, "22085"), 2);
        string e = a.Erklaere(b);
        Assert.Contains("Gewichte normiert:", e);
        Assert.Equal(Query.Erkenne(a, b, true), Zahl(e, "Gewichtete Summe der normierten Erkennungen"), 2);
        Assert.Equal(1 - Query.Erkenne(a, b, true), Zahl(e, "Normierte Distanz"), 2);
        Assert.Equal(a.Distance(b), Zahl(e, "Neue Distanz"), 2);
        Assert.Equal("Identische Objekte", a.Erklaere(a));
    }

    [Fact]
    public void Erklaere_ZuWenigRestgewicht_Ergebnis0()
    {
        var leer = new Vertrag(null, null, null, null, null, Jonas, null, 1);
        string e = leer.Erklaere(Vertrag("1"));
        // Dots are replaced by commas so that the check holds for either decimal separator; only
        // the policyholder is set, giving a remaining weight of 0.13.
        Assert.Contains("0,13 ist kleiner als das minimale Restgewicht", e.Replace('.', ','));
        Assert.Equal(0f, Query.Erkenne(leer, Vertrag("1"), true));
    }

    [Fact]
    public void ErklaereVp_NormiertUndStimmtMitDistanz()
    {
        var tom = new Person("Tom", "Schmidt", new DateTime(2002, 7, 22), "20095");
        var anna = new Person("Anna", "Krause", new DateTime(1985, 11, 4), "22305");
        string gleich = VpVertrag(tom).Erklaere(VpVertrag(tom, 2));
        Assert.Equal(1f, Zahl(gleich, "Gewichtete Summe der normierten Erkennungen"), 2);
        string e = VpVertrag(tom).Erklaere(VpVertrag(anna, 2));
        Assert.Contains("Erkennung der VP", e);
        Assert.Equal(1 - Zahl(e, "Gewichtete Summe der normierten Erkennungen"), Zahl(e, "Normierte Distanz"), 2);
    }

    [Fact]
    public void Json_PolymorpheItemsKommenAlsGleicheTypenZurueck()
    {
        // The resolver is needed so that the "$type" discriminator is written and the concrete
        // types come back.
        var optionen = new JsonSerializerOptions { TypeInfoResolver = new PolymorphicIItemResolver() };
        IItem[] items = [Vertrag("1234567890"), VpVertrag(Jonas), Jonas, Allianz];
        string json = JsonSerializer.Serialize(items, optionen);
        Assert.Contains("\"$type\":\"VpVertrag\"", json);
        var zurueck = JsonSerializer.Deserialize<IItem[]>(json, optionen)!;
        Assert.Equal(items.Select(i => i.GetType()), zurueck.Select(i => i.GetType()));
        var vp = (VpVertrag)zurueck[1];
        Assert.IsType<LGesellschaft>(vp.Gesellschaft);
        Assert.Equal("Jonas", vp.VP.Vorname);
        // The policy number is expected back without hyphens after the round trip.
        Assert.Equal("VP123321", vp.Policenummer);
    }
}
