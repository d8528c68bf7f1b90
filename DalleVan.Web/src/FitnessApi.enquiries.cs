/*
 * Maps the Fitness enquiry (lead) endpoints onto one route group. Each handler passes route ids,
 * query values or bodies to FitEnquiries and returns the result with a 200. Handlers that change
 * data also pass the caller from User(ctx). Conversion links a lead to a member: it takes an
 * existing member id or creates one through SaveMember, then marks the lead converted and returns
 * both records.
 */
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace DalleVan.Web;

// The Fitness module's API surface under /api/fitness, scoped to the Fitness Admin role.
public static partial class FitnessApi
{
    public static void Map(WebApplication app)
    {
        var g = app.MapGroup("/api/fitness");
        g.RequireAuth([Roles.FitnessAdmin]);

        // ── enquiries (the lead database) ----------------------------------
        g.MapGet("/enquiries", () => Results.Ok(FitEnquiries.List()));
        // Returns the enquiry and its follow-up history together, so the detail view needs one
        // request.
        g.MapGet("/enquiries/{id:long}", (long id) => Results.Ok(new { enquiry = FitEnquiries.Get(id), followups = FitEnquiries.Followups(id) }));
        // Both bounds are optional query strings and are handed to Report unparsed.
        g.MapGet("/enquiries/reports/conversion", (string? from, string? to) => Results.Ok(FitEnquiries.Report(from, to)));
        // Phone is a required query value; exceptId is optional and may be absent.
        g.MapGet("/enquiries/check-duplicate", (string phone, long? exceptId) => Results.Ok(FitEnquiries.Duplicates(phone, exceptId)));
        g.MapGet("/enquiries/statuses", () => Results.Ok(new { statuses = FitEnquiries.Statuses, contactKinds = FitEnquiries.ContactKinds, outcomes = FitEnquiries.Outcomes,
            times = FitEnquiries.Times, lostReasons = FitEnquiries.LostReasons,
            // staff who can be named as the assignee (anyone holding the Fitness role)
            staff = Repo.Users().Where(x => x.Active && Roles.Fitness.Contains(x.Role)).Select(x => new { username = x.Username, name = x.FullName ?? x.Username }) }));
        // create (id 0) and edit in one
        g.MapPost("/enquiries", (FitEnquiryBody b, HttpContext ctx) => Results.Ok(FitEnquiries.Save(0, b, User(ctx))));
        g.MapPut("/enquiries/{id:long}", (long id, FitEnquiryBody b, HttpContext ctx) => Results.Ok(FitEnquiries.Save(id, b, User(ctx))));
        g.MapPost("/enquiries/{id:long}/follow-ups", (long id, FitFollowupBody b, HttpContext ctx) => Results.Ok(FitEnquiries.LogFollowup(id, b, User(ctx))));
        g.MapPost("/enquiries/{id:long}/trial", (long id, FitTrialBody b, HttpContext ctx) => Results.Ok(FitEnquiries.BookTrial(id, b, User(ctx))));
        // A missing Result is passed on as an empty string, never as null.
        g.MapPost("/enquiries/{id:long}/trial-result", (long id, ResultBody b, HttpContext ctx) => Results.Ok(FitEnquiries.TrialResult(id, b.Result ?? "", User(ctx))));
        g.MapPost("/enquiries/{id:long}/mark-lost", (long id, ReasonBody b, HttpContext ctx) => Results.Ok(FitEnquiries.MarkLost(id, b.Reason, User(ctx))));
        g.MapPost("/enquiries/{id:long}/reopen", (long id, HttpContext ctx) => Results.Ok(FitEnquiries.Reopen(id, User(ctx))));
        g.MapPost("/enquiries/{id:long}/convert", (long id, ConvertBody b, HttpContext ctx) =>
        {
            var en = FitEnquiries.Get(id);
            // This check runs before any member is created, so converting twice fails with a 400
            // naming the linked member instead of creating a second member.
            if (en.Status == "Converted") throw new FitValidationException("Already converted (member " + en.MemberNo + ").", 400);
            // the lazy path creates the member first (source defaults to the lead's), then closes the lead onto it
            long memberId = b.MemberId
                ?? SaveMember(0, (b.Member ?? throw new FitValidationException("Member details are missing.", 400)) with { LeadSourceId = b.Member.LeadSourceId ?? en.SourceId }).Id;
            // The member is read back by id, so the response has the same shape whether the id was
            // supplied or the member was just created.
            return Results.Ok(new { enquiry = FitEnquiries.MarkConverted(id, memberId, User(ctx)), member = FitMembers.Member(memberId) });
        });
        // A successful delete returns an empty 200 with no body.
        g.MapDelete("/enquiries/{id:long}", (long id) => { FitEnquiries.Delete(id); return Results.Ok(); });
    }
}
