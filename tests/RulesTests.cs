/*
 * Exercises the JSON helpers and the Twitch status rules directly, with no running session. One
 * JSON row is built to trip up text-level parsing: it has nested objects, an array, a negative
 * number, a null and a string full of braces, quotes and commas. That row is probed for outer and
 * nested keys and for the null results of absent or wrongly typed keys. Hex colours, month counts
 * and the precedence and parsing of statuses follow.
 */
using UnityEngine;
using WorldOfRim.Infrastructure;
using WorldOfRim.Pawns;
using Xunit;

namespace WorldOfRim.Tests;

public class JsonParserTests
{
    /// <summary>
    /// The note value puts braces, escaped quotes, a comma and brackets inside a string, and
    /// pawn_config carries its own id key. A parser that counted brackets without tracking strings
    /// would go wrong on the tests below.
    /// </summary>
    const string Row = "{\"id\":\"r1\",\"note\":\"a {b}, \\\"c\\\" [d]\",\"pawn_config\":{\"id\":\"inner\",\"traits\":[{\"def\":\"Kind\",\"degree\":-1},{\"def\":\"Tough\"}],\"weapon\":{\"def\":\"Gun\"}},\"goodwill\":-90,\"nothing\":null}";

    [Fact]
    public void NestedValuesAndOuterKeys()
    {
        Assert.Equal("r1", JsonParser.ExtractString(Row, "id"));
        string config = JsonParser.ExtractObject(Row, "pawn_config");
        Assert.Equal("inner", JsonParser.ExtractString(config, "id"));
        Assert.Equal("Gun", JsonParser.ExtractString(JsonParser.ExtractObject(config, "weapon"), "def"));
        // ExtractArrayContent returns the array body without its brackets, and SplitObjects turns
        // that body into one string per element, two traits here.
        string[] traits = JsonParser.SplitObjects(JsonParser.ExtractArrayContent(config, "traits"));
        Assert.Equal(2, traits.Length);
        // Numbers come back as their text, sign included, so degree reads as "-1" and goodwill as
        // "-90".
        Assert.Equal("-1", JsonParser.ExtractNumber(traits[0], "degree"));
        Assert.Equal("-90", JsonParser.ExtractNumber(Row, "goodwill"));
        // An empty array gives an empty string, which is distinct from the null given for a
        // missing key or a value that is not an array.
        Assert.Equal("", JsonParser.ExtractArrayContent("{\"data\":[]}", "data"));
    }

    [Fact]
    public void StringsHoldingBracesQuotesAndCommas()
    {
        // The escaped quotes come back unescaped, and the value runs to its closing quote instead
        // of stopping at the brace or comma inside it.
        Assert.Equal("a {b}, \"c\" [d]", JsonParser.ExtractString(Row, "note"));
        // Splitting must not break at the comma or braces inside r1's note, so exactly two rows
        // come back in order.
        string[] rows = JsonParser.SplitObjects("[" + Row + ",{\"id\":\"r2\"}]");
        Assert.Equal(new[] { "r1", "r2" }, rows.Select(r => JsonParser.ExtractString(r, "id")));
        Assert.Equal("r1", JsonParser.ExtractString(JsonParser.ExtractFirstObject("[" + Row + "]"), "id"));
    }

    [Fact]
    public void MissingKeysAndWrongKindsGiveNull()
    {
        Assert.Null(JsonParser.ExtractString(Row, "absent"));
        // A JSON null reads as null, the same as an absent key.
        Assert.Null(JsonParser.ExtractString(Row, "nothing"));
        // Asking for an object, array or number where the value is a string gives null rather than
        // the string's text.
        Assert.Null(JsonParser.ExtractObject(Row, "id"));
        Assert.Null(JsonParser.ExtractArrayContent(Row, "id"));
        Assert.Null(JsonParser.ExtractNumber(Row, "id"));
        Assert.Null(JsonParser.ExtractFirstObject("[]"));
        // A null input gives an empty array, so callers can loop over the result without checking
        // it first.
        Assert.Empty(JsonParser.SplitObjects(null));
    }

    [Fact]
    public void HexColoursAsStoredRowsGiveThem()
    {
        // Both a leading # and a bare form are accepted. Six digits give full opacity, and eight
        // add the alpha as the last pair, so 0x80 gives about 0.502.
        Assert.True(JsonParser.TryParseHexColor("#3366CC", out Color c));
        Assert.Equal(new Color(0x33 / 255f, 0x66 / 255f, 0xCC / 255f, 1f), c);
        Assert.True(JsonParser.TryParseHexColor("ff000080", out c));
        Assert.Equal(0x80 / 255f, c.a, 3);
        // Five digits and non-hex characters are both refused.
        Assert.False(JsonParser.TryParseHexColor("#12345", out _));
        Assert.False(JsonParser.TryParseHexColor("#GG0000", out _));
    }

    [Fact]
    public void MonthsSinceADate()
    {
        // Fourteen months and a day ago counts as 14 whole months. A future date gives 0 rather
        // than a negative count, and text that is not a date gives 0 too.
        Assert.Equal(14, JsonParser.CalculateMonthsSince(DateTime.UtcNow.AddMonths(-14).AddDays(-1).ToString("o")));
        Assert.Equal(0, JsonParser.CalculateMonthsSince(DateTime.UtcNow.AddDays(3).ToString("o")));
        Assert.Equal(0, JsonParser.CalculateMonthsSince("not a date"));
    }
}

public class TwitchStatusHelperTests
{
    /// <summary>
    /// The one-id set is passed wherever the viewer should be listed, and None wherever not.
    /// </summary>
    static readonly HashSet<string> Ids = new() { "7" };
    static readonly HashSet<string> None = new();

    [Fact]
    public void FromSetsPrecedence()
    {
        // Each case places the id in several sets at once, and only one status comes back, which
        // fixes their ranking. An id in no set is a plain Viewer.
        Assert.Equal(TwitchStatus.Banned, TwitchStatusHelper.FromSets("7", Ids, None, None, None, Ids));
        Assert.Equal(TwitchStatus.Moderator, TwitchStatusHelper.FromSets("7", Ids, None, Ids, Ids, None));
        Assert.Equal(TwitchStatus.Vip, TwitchStatusHelper.FromSets("7", None, Ids, Ids, None, None));
        Assert.Equal(TwitchStatus.Viewer, TwitchStatusHelper.FromSets("7", None, None, None, None, None));
    }

    [Fact]
    public void ParseEveryStoredText()
    {
        // Every enum value parses back from its lower-case name, the form in which statuses are
        // stored as text.
        foreach (TwitchStatus s in Enum.GetValues<TwitchStatus>())
            Assert.Equal(s, TwitchStatusHelper.Parse(s.ToString().ToLower()));
        // Empty, null and unknown text all fall back to Viewer rather than throwing.
        Assert.Equal(TwitchStatus.Viewer, TwitchStatusHelper.Parse(""));
        Assert.Equal(TwitchStatus.Viewer, TwitchStatusHelper.Parse(null));
        Assert.Equal(TwitchStatus.Viewer, TwitchStatusHelper.Parse("overlord"));
    }
}
