/*
 * Builds the marketing target list and the site base URL. Targets joins the member rows with
 * member details, membership packages and each member's latest allowed check-in, keeping active
 * rows only.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using DalleVan.Data;
using DalleVan.Services;
using Dapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DalleVan.Web;

public static partial class FitnessApi
{
    static List<MarketingTarget> Targets()
    {
        // Members are indexed by Id, so each active row from MemberRows needs a matching member,
        // or members[r.Id] below throws.
        var members = FitMembers.Members().ToDictionary(m => m.Id);
        // Maps membership id to package id, so a row's MembershipId can be resolved to its
        // package.
        var packages = FitMembers.Memberships().ToDictionary(m => m.Id, m => m.PackageId);
        Dictionary<long, string> visits;
        using (var c = Db.Open())
        {
            // One row per member: the latest date among check-ins whose result is Allowed; members
            // with none get the default from GetValueOrDefault.
            visits = c.Query<(long MemberId, string At)>(
                "SELECT member_id, MAX(date) FROM fit_checkins WHERE result='Allowed' GROUP BY member_id").ToDictionary(x => x.MemberId, x => x.At);
        }
        return MemberRows()
            .Where(r => r.Active)
            .Select(r => new MarketingTarget(r.Id, r.Name, r.MemberNo, r.Phone, members[r.Id].Email,
                r.Status, r.MembershipId is long m ? packages.GetValueOrDefault(m) : null, r.Gender,
                r.JoinDate, members[r.Id].Dob, visits.GetValueOrDefault(r.Id), r.Due))
            .ToList();
    }

    static string BaseUrl(HttpContext ctx)
    {
        // Only scheme and host are used, so any path base is not included.
        return $"{ctx.Request.Scheme}://{ctx.Request.Host}";
    }
}
