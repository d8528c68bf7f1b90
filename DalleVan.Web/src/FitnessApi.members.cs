/*
 * Registers the HTTP endpoints for gym members and their memberships on three route groups that
 * the caller supplies. The read group serves lookups and file downloads. The desk group edits
 * members, uploads photos and ID documents, and quotes and assigns memberships. The setup group
 * holds the deletions. Handlers hand the work to FitMembers and related static services, and
 * report bad input by throwing FitValidationException with an HTTP status. After a membership is
 * assigned or deleted, the member id is queued with FitDeviceQueue.
 */
using System.ComponentModel.DataAnnotations;
using DalleVan.Core;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

namespace DalleVan.Web;

public static partial class FitnessApi
{
    /// <summary>
    /// Moving a route to another group changes whatever conventions that group carries.
    /// </summary>
    private static void MapMembers(RouteGroupBuilder read, RouteGroupBuilder desk, RouteGroupBuilder setup)
    {
        read.MapGet("/members", () => Results.Ok(MemberRows()));
        read.MapGet("/members/{id:long}", (long id) =>
        {
            // A missing member becomes a 404 here, so everything below can rely on m being
            // non-null.
            var m = FitMembers.Member(id) ?? throw new FitValidationException("Member not found.", 404);
            // The name tables are built once, so each membership row below resolves names without
            // another query. GetValueOrDefault gives null for ids that have no master row.
            var trainers = FitMasters.List("trainers").ToDictionary(t => (long)t["id"], t => (string)t["name"]);
            var batches = FitMasters.List("batches").ToDictionary(b => (long)b["id"], b => (string)b["name"]);
            var sources = FitMasters.List("lead-sources").ToDictionary(s => (long)s["id"], s => (string)s["name"]);
            var memberships = FitMembers.Memberships(id);
            // Freezes for every membership are grouped by membership id. Indexing a lookup with an
            // id that has no freezes returns an empty sequence rather than throwing.
            var freezes = FitMembershipOps.Freezes(null).ToLookup(f => f.MembershipId);
            var (thisStatus, current) = FitMembers.StatusOf(m, memberships, Today,
                freezes, FitExpiry.GraceDays());
            var idDocFile = FitMembers.IdDocFile(id);
            return Results.Ok(new
            {
                member = m,
                status = thisStatus,
                currentMembershipId = current?.Id,
                hasPhoto = FitMembers.HasPhoto(id),
                devices = FitCheckins.AccessOf(id),
                fingers = m.DevicePin is { } p ? FitDeviceSync.Fingers(p) : new(),
                checkins = FitCheckins.List(Today.AddDays(-365).ToString("yyyy-MM-dd"),
                    Today.ToString("yyyy-MM-dd"), id).Take(200),
                idDoc = idDocFile is { } d ? Path.GetExtension(d).TrimStart('.') : null,
                leadSource = m.LeadSourceId is { } l ? sources.GetValueOrDefault(l) : null,
                memberships = memberships.Select(x => new
                {
                    x.Id, x.PackageId, x.PackageName, x.Kind,
                    x.StartDate, x.EndDate, x.Sessions, x.SessionsUsed,
                    x.TrainerId, x.BatchId,
                    trainerName = x.TrainerId is { } t ? trainers.GetValueOrDefault(t) : null,
                    batchName = x.BatchId is { } b ? batches.GetValueOrDefault(b) : null,
                    x.Fee, x.AdmissionFee, x.DiscountName, x.DiscountAmount, x.NetAmount,
                    x.Notes, x.CreatedBy, x.CreatedAt,
                    days = x.End.DayNumber - x.Start.DayNumber + 1,
                    x.PreviousId, x.EndedReason,
                    freezes = freezes[x.Id],
                    status = x.Status == "Cancelled" ? "Cancelled"
                           : x.End < Today ? x.EndedReason is not null ? "Ended" : "Expired"
                           : x.Start > Today ? "Upcoming"
                           : freezes[x.Id].Any(f => f.From <= Today && f.To >= Today) ? "Frozen" : "Active",
                }),
            });
        });

        // Creating a member passes id 0 to SaveMember; updating passes the route id and wraps the
        // result with Devices.
        desk.MapPost("/members", (MemberBody b) => Results.Ok(SaveMember(0, b)));
        desk.MapPut("/members/{id:long}", (long id, MemberBody b) => Results.Ok(Devices(SaveMember(id, b), id)));
        setup.MapDelete("/members/{id:long}", (long id) =>
        {
            // The member is read before deletion so the log line can still show its number and
            // name.
            var m = FitMembers.Member(id) ?? throw new FitValidationException("Member not found.", 404);
            FitMembers.DeleteMember(id);
            AppLog.Info($"Fitness member deleted: {m.MemberNo} {m.Name}");
            return Results.Ok();
        });

        read.MapGet("/members/{id:long}/photo", (long id) =>
        {
            // The photo is always sent with the image/png content type.
            return FitMembers.HasPhoto(id) ? Results.File(File.ReadAllBytes(FitMembers.PhotoFile(id)), "image/png") : Results.NotFound();
        });
        desk.MapPost("/members/{id:long}/photo", async (long id, IFormFile file) =>
        {
            _ = FitMembers.Member(id) ?? throw new FitValidationException("Member not found.", 404);
            // The limit is 8,388,608 bytes, checked before the stream is opened.
            if (file.Length > 8 * 1024 * 1024) throw new FitValidationException("Photo must be 8 MB or smaller.", 400);
            await using var s = file.OpenReadStream();
            // SetPhoto reports a non-image with ArgumentException, which becomes a 400 here.
            try { FitMembers.SetPhoto(id, s); }
            catch (ArgumentException) { throw new FitValidationException("That file isn't an image.", 400); }
            return Results.Ok();
        }).DisableAntiforgery();
        desk.MapDelete("/members/{id:long}/photo", (long id) => { FitMembers.ClearPhoto(id); return Results.Ok(); });
        read.MapGet("/members/{id:long}/id-doc", (long id) =>
        {
            var file = FitMembers.IdDocFile(id);
            return file is null ? Results.NotFound()
                : Results.File(File.ReadAllBytes(file), file.EndsWith(".pdf") ? "application/pdf" : "image/png");
        });
        desk.MapPost("/members/{id:long}/id-doc", async (long id, IFormFile file) =>
        {
            _ = FitMembers.Member(id) ?? throw new FitValidationException("Member not found.", 404);
            if (file.Length > 8 * 1024 * 1024) throw new FitValidationException("The document must be 8 MB or smaller.", 400);
            await using var s = file.OpenReadStream();
            try { FitMembers.SetIdDoc(id, s); }
            catch (ArgumentException) { throw new FitValidationException("Upload a PDF or an image of the ID.", 400); }
            return Results.Ok();
        }).DisableAntiforgery();
        desk.MapDelete("/members/{id:long}/id-doc", (long id) => { FitMembers.ClearIdDoc(id); return Results.Ok(); });

        // An omitted extraDiscount counts as 0.
        desk.MapGet("/memberships/quote", (long memberId, long packageId, string startDate,
            long? trainerId, long? batchId, long? discountId, string? promoCode, double? extraDiscount, HttpContext ctx) =>
            Results.Ok(FitMembers.Quote(new FitAssignRequest(memberId, packageId, startDate, trainerId, batchId,
                discountId, promoCode, extraDiscount ?? 0, null), CanGiveSpecial(ctx.User), Today)));
        desk.MapPost("/memberships", (FitAssignRequest r, HttpContext ctx) =>
        {
            var membership = FitMembers.Assign(r, CanGiveSpecial(ctx.User), Today, ctx.User.Identity?.Name ?? "");
            // The device request is queued only if Assign returned without throwing.
            FitDeviceQueue.Request(r.MemberId);
            return Results.Ok(membership);
        });
        setup.MapDelete("/memberships/{id:long}", (long id, HttpContext ctx) =>
        {
            var memberId = MemberOfMembership(id);   // capture the owner before it goes
            FitMembers.DeleteMembership(id, ctx.User.Identity?.Name ?? "");
            // The device request uses the owner id captured before the membership row was removed.
            FitDeviceQueue.Request(memberId);
            AppLog.Info($"Fitness membership {id} deleted by {ctx.User.Identity?.Name}");
            return Results.Ok();
        });
    }

    /// <summary>
    /// Returns the authenticated name, or an empty string when there is none.
    /// </summary>
    private static string User(HttpContext ctx) => ctx.User.Identity?.Name ?? "";

    /// <summary>
    /// Sends the string as HTML declared as UTF-8.
    /// </summary>
    private static IResult Html(string html) =>
        Results.Content(html, "text/html; charset=utf-8");
}
