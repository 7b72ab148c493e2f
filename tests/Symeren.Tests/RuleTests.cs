using System.Dynamic;
using System.Reflection;
using System.Security.Cryptography;
using Common;
using Common.DataTypes;
using Newtonsoft.Json;
using Xunit;
using static Xunit.Assert;

// Rules AldeDor's jobs rest on (Common.UTL, CsExtensions, MarketItemInfo, Asin, Guard).
public class RuleTests
{
    /// <summary>
    /// Parses JSON into an ExpandoObject, the form that MergeFrom and From receive here.
    /// </summary>
    static ExpandoObject X(string json) => JsonConvert.DeserializeObject<ExpandoObject>(json)!;
    static MarketItemInfo Item(string key, string value) { var m = new MarketItemInfo(); m[key] = value; return m; }

    [Fact]
    public void Base62GuidIsTheBigEndianValueOfTheGuidBytesAndRoundTrips()
    {
        // 22 base62 digits always hold 128 bits, because 62^21 < 2^128 < 62^22. Shorter values are
        // left-padded with '0'.
        var g = new Guid("00112233-4455-6677-8899-aabbccddeeff");
        Equal("1YUAyeh29O9ngq3LhrtImV", UTL.ToBase62(g));
        Equal(new string('0', 22), UTL.ToBase62(Guid.Empty));
        // The byte array's last byte is the least significant, so a Guid with only that byte set
        // to 1 encodes as 1.
        var one = new Guid(new byte[15].Append((byte)1).ToArray());
        Equal("0000000000000000000001", UTL.ToBase62(one));
        var max = new Guid(Enumerable.Repeat((byte)0xff, 16).ToArray());
        Equal("7n42DGM5Tflk9n8mt7Fhc7", UTL.ToBase62(max));
        foreach (var x in new[] { g, one, Guid.Empty, max }) Equal(x, UTL.FromBase62(UTL.ToBase62(x)));
        True(UTL.TryConvertBase62Guid(g.ToString(), out var b62)); Equal(UTL.ToBase62(g), b62);
        // When parsing fails, the out value is "" and not null.
        False(UTL.TryConvertBase62Guid("not-a-guid", out b62)); Equal("", b62);
        Throws<ArgumentException>(() => UTL.FromBase62("abc-"));
    }

    [Fact]
    public void TraceIdReadsTheHexAsBigEndianBytes()
    {
        Equal("7L1GiuAdz01HOkdPv9MgFb", UTL.GetBase62TraceId("f123456789abcdef0123456789abcdef"));
        // Even an empty hex string gives the full 22 characters.
        Equal(22, UTL.GetBase62TraceId("").Length);
    }

    [Fact]
    public void DateCodeCountsHoursSince2025InThreeBase62Digits()
    {
        // 1000 = 16*62 + 8, and digit 16 is G. 1000 h is 41 days and 16 h, and 41 days after 1 Jan
        // is 11 Feb. Minutes are dropped.
        Equal("0G8", UTL.GetDateCode(new DateTime(2025, 2, 11, 16, 59, 0))); // 1000 h
        Equal(new DateTime(2025, 2, 11, 16, 0, 0), UTL.FromDateCode("0G8"));
        Equal("000", UTL.GetDateCode(new DateTime(2025, 1, 1)));
        // Times before 2025 give "".
        Equal("", UTL.GetDateCode(new DateTime(2024, 12, 31, 23, 59, 59)));
        Throws<ArgumentException>(() => UTL.FromDateCode("0_1"));
    }

    [Fact]
    public void Aes256RoundTripsOnlyWithTheSameKey()
    {
        const string p = "秘密=1"; var c = p.EncryptAES256("key");
        NotEqual(c, p.EncryptAES256("key")); // fresh IV
        Equal(p, c.DecryptAES256("key"));
        string? wrong = null;
        // A wrong key may throw, or it may decrypt to other text. Either way the plaintext must
        // not come back.
        try { wrong = c.DecryptAES256("other"); } catch (CryptographicException) { }
        NotEqual(p, wrong);
        // An empty key is rejected both ways.
        Throws<ArgumentException>(() => "x".EncryptAES256(""));
        Throws<ArgumentException>(() => c.DecryptAES256(""));
    }

    [Fact]
    public void ToAnonTypeReadsJsonOrGivesDefault()
    {
        var t = new { gid = "", uid = "" };
        Equal("u1", "{\"gid\":\"g\",\"uid\":\"u1\"}".ToAnonType(t)!.uid);
        // Malformed JSON gives null and does not throw.
        Null("{gid:".ToAnonType(t));
    }

    [Fact]
    public void ToJsonIgnoresAReferenceLoopOnlyWhenAsked()
    {
        var e = new ExpandoObject(); var d = (IDictionary<string, object>)e; d["name"] = "a"; d["self"] = e;
        Equal("{\"name\":\"a\"}", e.ToJson(autoResolveCircularReference: true));
        // Without the flag, Json.NET throws on the self reference.
        Throws<JsonSerializationException>(() => e.ToJson());
    }

    [Fact]
    public void TrimInlineCodeTrimsLinesAndDropsBlankOnes() =>
        Equal("var a = 1;\nreturn a;", "  var a = 1;  \r\n\r\n \t\n\treturn a;\r\n".TrimInlineCode());

    [Fact]
    public void ExpandoAndPropertyLookupsGiveDefaultWhenMissing()
    {
        var e = X("{\"cmd\":\"go\"}");
        True(e.Has("cmd")); False(e.Has("to")); False(((ExpandoObject?)null).Has("cmd"));
        Equal("go", e.HasValue<string>("cmd")); Null(e.HasValue<string>("to"));
        var id = Guid.NewGuid(); var o = new { id, cmd = "x" };
        // A missing member gives the type's default.
        Equal(id, o.Val<Guid>("id")); Equal(Guid.Empty, o.Val<Guid>("rid"));
        Equal(Guid.Empty, o.Val<Guid>("cmd")); // wrong type: logged, default
    }

    [Fact]
    public void IndexerSetConvertsToThePropertyType()
    {
        var m = new MarketItemInfo(); var id = Guid.NewGuid();
        // Keys match property names without regard to case, and values are converted to the
        // property's type. Text that cannot be parsed gives 0, and null clears the value.
        m["price"] = "1200.5"; m["ShippingFee"] = 300L; m["isnew"] = "False"; m["Id"] = id.ToString();
        m["Name"] = 42; m["HasStock"] = false; m["DiscountYen"] = "abc"; m["Url"] = null;
        Equal(1200.5m, m.Price); Equal(300m, m.ShippingFee); False(m.IsNew);
        Equal(id, m.Id); Equal("42", m.Name); False(m.HasStock);
        Equal(0m, m.DiscountYen); Null(m.Url); Equal(1200.5m, m["Price"]);
        var task = Guid.NewGuid(); // JSON から読んだ値を Guid? / DateTimeOffset? へ
        var j = MarketItemInfo.From(X("{\"TaskId\":\"" + task + "\",\"RetreivedAt\":\"2025-01-15T00:10:03.123Z\"}"));
        Equal((task, new DateTimeOffset(2025, 1, 15, 0, 10, 3, 123, TimeSpan.Zero)), (j.TaskId, j.RetreivedAt));
    }

    [Fact]
    public void IndexerKeepsUnknownKeysInExtraReadCaseInsensitively()
    {
        var m = new MarketItemInfo();
        // A key that is not a property goes to extra storage, and an unset one reads as null.
        Null(m["Jan"]); m["Jan"] = "4901234567890";
        Equal("4901234567890", m["JAN"]); Null(m["Isbn10"]);
    }

    [Fact]
    public void FromCopiesReadablePropertiesAndFilterPropStringKeepsToItsFields()
    {
        var m = MarketItemInfo.From(new { Name = "x", Price = "980", Jan = "49" });
        Equal(("x", 980m, "49"), (m.Name, m.Price, m["Jan"]));
        var copy = MarketItemInfo.From(m);
        Equal((m.Id, "x", "49"), (copy.Id, copy.Name, copy["Jan"]));
        m.Url = "xyz";
        // Only string properties whose value matches are returned, in the order this test pins.
        // The second argument limits the names that are checked.
        Equal(new[] { "Url", "Name" }, m.FilterPropString(v => v.Contains("x")).Select(kv => kv.Key));
        Equal(new[] { "Name" }, m.FilterPropString(v => v.Contains("x"), "Name").Select(kv => kv.Key));
    }

    [Fact]
    public void MergeFromAppendsHistoryAndSkipsIdModelNullUnknownAndEmpty()
    {
        var m = new MarketItemInfo { History = "R", Name = "old", SiteName = "site", Url = "u" }; var id = m.Id;
        // History is appended ("R" + "S" = "RS"). Id and Model are never taken, and neither are
        // the value "unknown", empty strings or nulls.
        m.MergeFrom(X("{\"Id\":\"" + Guid.NewGuid() + "\",\"Model\":\"m\",\"History\":\"S\",\"Name\":\"unknown\",\"SiteName\":\"\",\"Url\":null,\"Price\":980,\"Jan\":\"49\"}"));
        Equal(id, m.Id); Null(m["Model"]); Equal("RS", m.History);
        Equal("old", m.Name); Equal("site", m.SiteName); Equal("u", m.Url);
        Equal(980m, m.Price); Equal("49", m["Jan"]);
    }

    [Fact]
    public void FilterPassesOnlyWhenItsLastMarkIsUpperCase()
    {
        var m = new MarketItemInfo();
        // An empty history never passes.
        False(m.CheckFilterPass('C'));
        m.History = "RS"; False(m.CheckFilterPass('C'));
        m.MarkFilter('c'); Equal("RSc", m.History); False(m.CheckFilterPass('C'));
        // The argument's case does not matter, since 'c' passes against a last mark of 'C'.
        m.MarkFilter('C'); Equal("RSC", m.History); True(m.CheckFilterPass('c'));
    }

    [Fact]
    public void IdentityRuleMatchesSharedJanOrIsbn10AndMarksTheLeftItem()
    {
        // The rule is static, so every test that compares sets it first.
        MarketItemInfo.SetComparerDsl("return IDCODE();");
        var a = Item("Jan", "4900000000001, 4901234567890");
        // Both sides are comma lists that are split and trimmed. One shared code is a match, and a
        // match appends C to the left item's history.
        True(a.Compare(a, Item("Jan", " 4901234567890 ,,"))); Equal("C", a.History);
        var b = Item("Jan", "1, ,2");
        False(b.Compare(b, Item("Jan", " ,3"))); False(b.CheckFilterPass('C')); // blanks never match
        var i = Item("Isbn10", "400000000x");
        // For Isbn10, case does not matter in x.
        True(i.Compare(i, Item("Isbn10", "400000000X")));
        var s = Item("Asin", "B00TEST123");
        // The stored ASIN is upper-cased, and items that compare as the same hash alike.
        True(s.Compare(s, Item("ASIN", "b00test123"))); Equal("B00TEST123", s["asin"]);
        Single(new HashSet<MarketItemInfo> { s, Item("ASIN", "b00test123") }); // 同一とみなす商品は同じハッシュ
    }

    [Fact]
    public void ComparerDslRunsIfElseAndFailsClosed()
    {
        MarketItemInfo.SetComparerDsl("if (IDCODE()) return false; else { PRINT(\"e\"); return AI_EXTEND(); }");
        var a = Item("Jan", "1");
        // IDCODE fails and records a lowercase c. The else branch then returns AI_EXTEND, which
        // appends E and passes.
        True(a.Compare(a, Item("Jan", "2"))); Equal("cE", a.History);
        False(a.Compare(a, Item("Jan", "1")));
        // An unknown function makes the comparison false and does not throw.
        MarketItemInfo.SetComparerDsl("return MISSING();");
        False(a.Compare(a, a));
        typeof(MarketItemInfo).GetField("_SyntaxTree", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null); // unset
        False(a.Compare(a, a));
    }

    [Fact]
    public void AsinIsTenUpperCaseAlphanumericsAfterNormalizing()
    {
        Equal("B00TEST123", Asin.Normalize(" \"b00test123\" "));
        True(Asin.Validate("B00TEST123"));
        // Validate does not normalize, and it needs exactly 10 upper-case letters or digits.
        foreach (var bad in new[] { null, "", "b00test123", "B00TEST12", "B00TEST1234", "B00-EST123" })
            False(Asin.Validate(bad));
    }

    [Fact]
    public void GuardPassesOnlyWhenNoInputIsNullOrEmpty()
    {
        // On success the outs receive the inputs in order.
        True(Guard.AllNotNullOrEmpty(out var p1, out var p2, "app", "{}")); Equal(("app", "{}"), (p1, p2));
        False(Guard.AllNotNullOrEmpty(out _, out _, "app", ""));
        False(Guard.AllNotNullOrEmpty(out _, out _, null, "{}"));
    }
}
