/*
 * Pins down the string helpers of Query, with cases at the empty, null and 255 edges. These are
 * Bereinigen and its explanation, the LCS-based and edit-distance-based match scores, and the
 * Malus steps.
 */
using Erkennung.Base;

namespace Erkennung.Tests;

public class ZeichenkettenTests
{
    [Fact]
    public void Bereinigen_BehaeltNurErlaubteZeichen_UndErklaertDasselbe()
    {
        // By default ü, the hyphen and spaces are removed. The second call keeps only characters
        // in the passed set.
        Assert.Equal("Mller123", Query.Bereinigen("Müller-1 2 3"));
        Assert.Equal("9 3", Query.Bereinigen("a9 3b", [' ', '9', '3']));
        Assert.Contains("Ergebnis: 'Mller123'", Query.ExplainBereinigen("Müller-1 2 3"));
        Assert.Contains("unverändert", Query.ExplainBereinigen("ABC"));
    }

    [Fact]
    public void Bereinigen_LeerOderNichtsErlaubt_GibtNull()
    {
        Assert.Null(Query.Bereinigen(""));
        Assert.Null(Query.Bereinigen("---"));
        Assert.Contains("Ergebnis = null", Query.ExplainBereinigen("---"));
    }

    [Fact]
    public void Bereinigen_NormalisiertNurBeiZeichenUeber255()
    {
        // Vollbreites A (U+FF21) wird zu A, ohne solche Zeichen bleibt 'é' unzerlegt und fällt weg.
        Assert.Equal("AB", Query.Bereinigen("\uFF21B"));
        Assert.Contains("normalisiert", Query.ExplainBereinigen("\uFF21B"));
        Assert.Equal("Caf", Query.Bereinigen("Café"));
    }

    [Fact]
    public void Bereinigen_Zeichen255IstErlaubt()
    {
        // Code 255 does not count as above the limit, so an allowed ÿ is kept as given.
        Assert.Equal("ÿ", Query.Bereinigen("ÿ", ['ÿ']));
        Assert.Equal("aÿb", Query.Bereinigen("aÿb", ['a', 'b', 'ÿ']));
    }

    [Fact]
    public void MatchByLcs_RandUndMitte_MitMalus_UndErklaerungStimmtUeberein()
    {
        // Case is ignored. A common part at the edge scores 0.9 in either order and one in the
        // middle scores 0.7. One empty input gives 0, but two empty inputs give 1.
        Assert.Equal(0.9f, Query.MatchByLcs("ABCDE", "abc"), 4);
        Assert.Equal(0.9f, Query.MatchByLcs("abc", "ABCDE"), 4);
        Assert.Equal(0.7f, Query.MatchByLcs("XABCY", "ZABCW"), 4);
        Assert.Equal(1f, Query.MatchByLcs("abc", "ABC"));
        Assert.Equal(0f, Query.MatchByLcs("abc", "XYZ"));
        Assert.Equal(0f, Query.MatchByLcs("abc", ""));
        Assert.Equal(1f, Query.MatchByLcs("", ""));
        Assert.Contains("am Rand", Query.ExplainMatchByLcs("ABCDE", "ABC"));
        // Replace makes the check independent of the current culture's decimal separator.
        Assert.Contains("Match = 0,7", Query.ExplainMatchByLcs("XABCY", "ZABCW").Replace('.', ','));
        Assert.Contains("kein Match", Query.ExplainMatchByLcs("abc", "XYZ"));
    }

    [Fact]
    public void Malus_Stufen()
    {
        Assert.Equal(0f, Query.Malus(0));
        Assert.Equal(0.1f, Query.Malus(2), 4);
        Assert.Equal(0.2f, Query.Malus(3), 4);
        Assert.Equal(1f, Query.Malus(20));
    }

    [Fact]
    public void MatchByDld_NachEditierdistanz()
    {
        // The values fit one minus the distance over the longer length, ignoring case. Meier and
        // MAIER differ by 1 of 5, giving 0.8. Hahn to Hansen takes 3 edits over 6, giving 0.5. A
        // null input counts as empty.
        Assert.Equal(0.8f, Query.MatchByDld("Meier", "MAIER"), 4);
        Assert.Equal(0.5f, Query.MatchByDld("Hahn", "Hansen"), 4);
        Assert.Equal(1f, Query.MatchByDld(null, ""));
        Assert.Equal(0f, Query.MatchByDld(null, "X"));
    }
}
