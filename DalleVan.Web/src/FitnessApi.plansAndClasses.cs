/*
 * Registers the HTTP endpoints for training and nutrition plans, body measurements, personal-best
 * goals, progress photos and group classes on route groups that the caller supplies. Reads go on
 * the read group, and writes go on the coach, desk and setup groups. Each handler takes route
 * values, query values and the request body, adds the acting user from User(ctx) and often the
 * CoachScope(ctx) result, and hands them to the static FitPlans, FitProgress or FitClasses calls.
 * Results come back wrapped in Results.Ok, and input problems are raised as
 * FitValidationException.
 */
using DalleVan.Data;
using DalleVan.Services;
using DalleVan.Web;
using Microsoft.AspNetCore.Diagnostics;

namespace DalleVan.Web;

public static partial class FitnessApi
{
    /// <summary>
    /// Plan, measurement, goal and photo routes. Lookups go on read and every change goes on coach.
    /// </summary>
    static void MapPlans(Microsoft.AspNetCore.Routing.RouteGroupBuilder read, Microsoft.AspNetCore.Routing.RouteGroupBuilder coach)
    {
        // training + nutrition plans
        read.MapGet("/plan-options", () => Results.Ok(new { kinds = FitPlans.Kinds, levels = FitPlans.Levels, meals = FitPlans.Meals, goals = FitPlans.Goals, poses = FitProgress.Poses }));
        // With no kind in the query string, templates of kind "Workout" are listed.
        read.MapGet("/plans", (string? kind) => Results.Ok(FitPlans.Templates(kind ?? "Workout")));
        read.MapGet("/plans/{id:long}", (long id) => Results.Ok(FitPlans.Get(id)));
        read.MapGet("/plans/{id:long}/print", (long id) =>
        {
            var plan = FitPlans.Get(id);
            // The phone is looked up only for a plan tied to a member, so a template prints with a
            // null phone. A member that FitMembers.Member cannot find also gives a null phone.
            var phone = plan.MemberId is { } pm ? FitMembers.Member(pm)?.Phone : null;
            return Html(FitPrint.Plan(plan, phone));
        });
        read.MapGet("/members/{id:long}/plans", (long id) => Results.Ok(FitPlans.ForMember(id)));
        // Bundles everything the progress screen needs into one response, with FitProgress.Params
        // called with true.
        read.MapGet("/members/{id:long}/progress", (long id) => Results.Ok(new { @params = FitProgress.Params(true), measurements = FitProgress.Measurements(id), goals = FitProgress.Goals(id), photos = FitProgress.Photos(id) }));
        read.MapGet("/progress-photos/{id:long}", (long id) =>
        {
            // Returns 404 when no file exists on disk for the photo id. The path is computed again
            // for the read that follows.
            if (!File.Exists(FitProgress.PhotoFile(id))) return Results.NotFound();
            // Loads the whole file into memory and always serves it as image/jpeg.
            return Results.File(File.ReadAllBytes(FitProgress.PhotoFile(id)), "image/jpeg");
        });

        // Id 0 is passed to SaveTemplate for a new template, as opposed to the edit in the PUT
        // below.
        coach.MapPost("/plans", (FitPlanBody b, HttpContext ctx) => Results.Ok(FitPlans.SaveTemplate(0, b, User(ctx))));
        // Branches on the stored plan rather than the body. A plan bound to a member is updated
        // under the coach scope, and a template is saved with no scope.
        coach.MapPut("/plans/{id:long}", (long id, FitPlanBody b, HttpContext ctx) =>
            Results.Ok(FitPlans.Get(id).MemberId.HasValue
                ? FitPlans.UpdateMemberPlan(id, b, User(ctx), CoachScope(ctx))
                : FitPlans.SaveTemplate(id, b, User(ctx))));
        coach.MapDelete("/plans/{id:long}", (long id, HttpContext ctx) =>
        {
            // The coach scope is passed only for member plans, and null for templates.
            // CanGiveSpecial goes along as a flag, so Delete receives the caller's elevated
            // rights.
            FitPlans.Delete(id, User(ctx), CanGiveSpecial(ctx.User), FitPlans.Get(id).MemberId is null ? null : CoachScope(ctx));
            return Results.Ok(new { id });
        });
        coach.MapPost("/members/{id:long}/plans", (long id, FitPlanBody b, HttpContext ctx) => Results.Ok(FitPlans.Assign(id, b, User(ctx), CoachScope(ctx))));
        coach.MapPost("/plans/{id:long}/end", (long id, HttpContext ctx) => Results.Ok(FitPlans.End(id, CoachScope(ctx))));

        // measurements
        coach.MapPost("/members/{id:long}/measurements", (long id, FitMeasurementBody b, HttpContext ctx) => Results.Ok(FitProgress.SaveMeasurement(id, 0, b, User(ctx), CoachScope(ctx))));
        // Create and edit share SaveMeasurement, with id 0 on the POST route and the route id
        // here.
        coach.MapPut("/members/{memberId:long}/measurements/{id:long}", (long memberId, long id, FitMeasurementBody b, HttpContext ctx) => Results.Ok(FitProgress.SaveMeasurement(memberId, id, b, User(ctx), CoachScope(ctx))));
        coach.MapDelete("/measurements/{id:long}", (long id, HttpContext ctx) => { FitProgress.DeleteMeasurement(id, CoachScope(ctx)); return Results.Ok(new { id }); });

        // personal bests
        coach.MapPost("/members/{id:long}/goals", (long id, FitGoalBody b, HttpContext ctx) => Results.Ok(FitProgress.SaveGoal(id, 0, b, User(ctx), CoachScope(ctx))));
        // Same create/edit split as measurements: 0 for a new goal, or the existing goal id.
        coach.MapPut("/members/{memberId:long}/goals/{id:long}", (long memberId, long id, FitGoalBody b, HttpContext ctx) => Results.Ok(FitProgress.SaveGoal(memberId, id, b, User(ctx), CoachScope(ctx))));
        coach.MapPost("/goals/{id:long}/status", (long id, StatusBody b, HttpContext ctx) => Results.Ok(FitProgress.SetGoalStatus(id, b.Status, CoachScope(ctx))));
        coach.MapDelete("/goals/{id:long}", (long id, HttpContext ctx) => { FitProgress.DeleteGoal(id, CoachScope(ctx)); return Results.Ok(new { id }); });

        // progress photos
        coach.MapPost("/members/{id:long}/progress-photos", async (long id, HttpRequest req, HttpContext ctx) =>
        {
            // Reads a multipart form upload, and antiforgery checking is turned off for this
            // endpoint.
            var form = await req.ReadFormAsync();
            // A form with no part named "file" is rejected before anything is stored.
            var file = form.Files["file"] ?? throw new FitValidationException("Choose a photo.");
            // 12582912 bytes is 12 × 1024 × 1024, the 12 MB in the message.
            if (file.Length > 12582912L) throw new FitValidationException("The photo must be 12 MB or smaller.");
            // The stream stays open until AddPhoto returns, then `await using` disposes it.
            await using var s = file.OpenReadStream();
            return Results.Ok(FitProgress.AddPhoto(id, form["date"]!, form["pose"]!, form["note"]!, s, User(ctx), CoachScope(ctx)));
        }).DisableAntiforgery();
        coach.MapDelete("/progress-photos/{id:long}", (long id, HttpContext ctx) => { FitProgress.DeletePhoto(id, CoachScope(ctx)); return Results.Ok(new { id }); });
    }

    /// <summary>
    /// Class routes span four groups: read for lookups, desk for booking and cancelling, coach for
    /// attendance, and setup for classes, rules and session edits.
    /// </summary>
    static void MapClasses(Microsoft.AspNetCore.Routing.RouteGroupBuilder read, Microsoft.AspNetCore.Routing.RouteGroupBuilder desk, Microsoft.AspNetCore.Routing.RouteGroupBuilder setup, Microsoft.AspNetCore.Routing.RouteGroupBuilder coach)
    {
        // ---- group classes ----
        read.MapGet("/classes", () => Results.Ok(FitClasses.Classes()));
        read.MapGet("/class-rules", () => Results.Ok(FitClassRules.Load()));
        // The from and to strings go to Sessions unparsed, and trainerId is optional.
        read.MapGet("/class-sessions", (string from, string to, long? trainerId) => Results.Ok(FitClasses.Sessions(from, to, trainerId)));
        // Returns the session and its booking roster together.
        read.MapGet("/class-sessions/{id:long}", (long id) => Results.Ok(new { session = FitClasses.Session(id), bookings = FitClasses.Roster(id) }));
        read.MapGet("/members/{id:long}/bookings", (long id) => Results.Ok(FitClasses.MemberBookings(id)));
        read.MapGet("/class-report", (string from, string to) => Results.Ok(FitClasses.Report(from, to)));

        desk.MapPost("/class-sessions/{id:long}/bookings", (long id, BookBody b, HttpContext ctx) =>
        {
            // A forced booking without CanGiveSpecial rights fails with status 403 before Book is
            // called.
            if (b.Force && !CanGiveSpecial(ctx.User)) throw new FitValidationException("Only an Admin or Manager can book past the rules.", 403);
            return Results.Ok(FitClasses.Book(id, b.MemberId, User(ctx), b.Force));
        });
        desk.MapPost("/bookings/{id:long}/cancel", (long id, HttpContext ctx) => Results.Ok(FitClasses.Cancel(id, User(ctx))));

        coach.MapPost("/bookings/{id:long}/mark", (long id, StatusBody b, HttpContext ctx) => Results.Ok(FitClasses.Mark(id, b.Status, User(ctx), CoachScope(ctx))));
        // Passes the status and the CheckedInOnly flag to MarkAll and returns its result as
        // "marked".
        coach.MapPost("/class-sessions/{id:long}/mark-all", (long id, MarkAllBody b, HttpContext ctx) => Results.Ok(new { marked = FitClasses.MarkAll(id, b.Status, b.CheckedInOnly, User(ctx), CoachScope(ctx)) }));

        // Id 0 makes SaveClass create a class, and PUT passes the existing id.
        setup.MapPost("/classes", (FitClassBody b) => Results.Ok(FitClasses.SaveClass(0, b)));
        setup.MapPut("/classes/{id:long}", (long id, FitClassBody b) => Results.Ok(FitClasses.SaveClass(id, b)));
        setup.MapDelete("/classes/{id:long}", (long id) => { FitClasses.DeleteClass(id); return Results.Ok(new { id }); });
        setup.MapPut("/class-rules", (FitClassRules r) => Results.Ok(FitClasses.SaveRules(r)));
        setup.MapPut("/class-sessions/{id:long}", (long id, FitSessionBody b) => Results.Ok(FitClasses.UpdateSession(id, b)));
        // Cancelling a session records the reason from the body along with the acting user.
        setup.MapPost("/class-sessions/{id:long}/cancel", (long id, ReasonBody b, HttpContext ctx) => Results.Ok(FitClasses.CancelSession(id, b.Reason, User(ctx))));
        // Takes only the session id, with no body or user.
        setup.MapPost("/class-sessions/{id:long}/restore", (long id) => Results.Ok(FitClasses.RestoreSession(id)));
    }
}
