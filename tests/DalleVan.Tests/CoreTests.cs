/*
 * Covers Nepali-calendar date conversion in both directions and month ranges, lakh-grouped amount
 * formatting, schema setup of a new database file, and sign-in for the built-in admin. The
 * database tests each begin with TestData.FreshDb, so they never see rows from another test.
 */
using Dapper;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Xunit;

namespace DalleVan.Tests;

public class CoreTests
{
    [Theory]
    [InlineData(2083, 4, 1, "2026-07-17")]   // the code's fiscal-year anchor (NepalDefaults.Fy2083)
    [InlineData(2000, 1, 1, "1943-04-14")]
    [InlineData(2080, 1, 1, "2023-04-14")]
    [InlineData(2081, 1, 1, "2024-04-13")]
    [InlineData(2082, 1, 1, "2025-04-14")]
    public void NepaliDate_converts_both_ways(int y, int m, int d, string ad)
    {
        var bs = new NepaliDate(y, m, d);
        Assert.Equal(ad, bs.ToAd().ToDb());
        // Each row must also convert back to the same Nepali date, so both directions are checked.
        Assert.Equal(bs, NepaliDate.FromAd(Fmt.ParseDate(ad)));
    }

    [Fact]
    public void NepaliDate_month_ends_the_day_before_the_next_begins()
    {
        // Month 3 of 2083 ends on 2026-07-16, one day before 2083-04-01, which the first data row
        // maps to 2026-07-17.
        var (from, to) = NepaliDate.MonthRange(2083, 3);
        Assert.Equal(new DateOnly(2026, 7, 16), to);
        Assert.Equal(new NepaliDate(2083, 3, NepaliDate.DaysInMonth(2083, 3)), NepaliDate.FromAd(to));
        Assert.Equal(new NepaliDate(2083, 3, 1), NepaliDate.FromAd(from));
        // A date outside the convertible range gives null rather than throwing.
        Assert.Null(NepaliDate.FromAd(new DateOnly(1900, 1, 1)));
    }

    [Fact]
    public void Amount_uses_lakh_grouping()
    {
        // Lakh grouping takes three digits from the right and then two at a time, so 1234567
        // becomes 12,34,567; passing false drops the decimals.
        Assert.Equal("12,34,567.00", Fmt.Amount(1234567));
        Assert.Equal("1,00,000", Fmt.Amount(100000, false));
        Assert.Equal("-999.50", Fmt.Amount(-999.5));
    }

    [Fact]
    public void Init_brings_a_fresh_file_to_the_schema_version()
    {
        TestData.FreshDb();
        using var cn = Db.Open();
        Assert.Equal(Db.SchemaVersion, cn.ExecuteScalar<int>("PRAGMA user_version;"));
    }

    [Fact]
    public void Default_admin_signs_in_and_a_wrong_password_is_refused()
    {
        TestData.FreshDb();
        AuthService.EnsureDefaultAdmin();
        Assert.NotNull(AuthService.Authenticate(AuthService.DefaultUsername, AuthService.DefaultPassword));
        Assert.Null(AuthService.Authenticate(AuthService.DefaultUsername, "wrong"));
    }
}
