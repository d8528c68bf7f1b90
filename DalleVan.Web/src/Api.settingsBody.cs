using Dapper;
using DalleVan.Core;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.FileProviders;
using System.Collections.Concurrent;
using System.IO.Compression;

namespace DalleVan.Web;

public static partial class Api
{
    /// <summary>
    /// Settings request body. Includes company profile fields.
    /// </summary>
    public sealed record SettingsBody(
        string CompanyName,
        string CompanyAddress,
        List<DayOfWeek> WeekendDays,
        DateDisplay DateDisplay,
        int AutoSyncMinutes,
        string? CompanyPhone = null,
        string? CompanyEmail = null,
        string? CompanyWebsite = null,
        string? DateFormat = null,
        string? LicenseNo = null,
        string? DistributorName = null,
        string? DistributorContact = null);
}
