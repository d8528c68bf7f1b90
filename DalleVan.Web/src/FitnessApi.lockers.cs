/*
 * Registers the locker HTTP endpoints and hands each request straight to FitLockers. Read-only
 * listings go on the read group, day-to-day rental actions on desk, and locker definitions,
 * settings and rental cancellation on setup. Handlers that change rentals pass the current user
 * from User(ctx), and some also pass a permission flag taken from the caller's claims. Each
 * handler returns the service result wrapped in a 200 response.
 */
using System.Collections.Generic;
using System.Linq;
using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DalleVan.Web;

public static partial class FitnessApi
{
    static void MapLockers(RouteGroupBuilder read, RouteGroupBuilder desk, RouteGroupBuilder setup)
    {
        read.MapGet("/lockers", () => Results.Ok(FitLockers.Lockers()));
        read.MapGet("/locker-settings", () => Results.Ok(FitLockerSettings.Load()));
        // The locker route passes null as the first argument and the locker id as the second,
        // while the member route below passes only the member id, so the same query serves both
        // views.
        read.MapGet("/lockers/{id:long}/rentals", (long id) => Results.Ok(FitLockers.RentalsOf(null, id)));
        read.MapGet("/members/{id:long}/lockers", (long id) => Results.Ok(FitLockers.RentalsOf(id)));

        desk.MapPost("/lockers/{id:long}/allocate", (long id, FitAllocateBody b, HttpContext ctx)
            => Results.Ok(FitLockers.Allocate(id, b, User(ctx), CanGiveSpecial(ctx.User))));
        desk.MapPost("/locker-rentals/{id:long}/extend", (long id, MonthsBody b, HttpContext ctx)
            => Results.Ok(FitLockers.Extend(id, b.Months, User(ctx))));
        desk.MapPost("/locker-rentals/{id:long}/release", (long id, FitReleaseBody b, HttpContext ctx) =>
        {
            // Refund permission is true when the caller is in any role listed in
            // Roles.FitnessRefund; the tuple from Release is sent back as an object with r and
            // refund fields.
            var (r, refund) = FitLockers.Release(id, b, User(ctx), Roles.FitnessRefund.Any(ctx.User.IsInRole));
            return Results.Ok(new { r, refund });
        });
        desk.MapPost("/locker-rentals/{id:long}/move", (long id, LockerIdBody b, HttpContext ctx)
            => Results.Ok(FitLockers.Move(id, b.LockerId, User(ctx))));
        desk.MapPost("/locker-rentals/{id:long}/remind", (long id, HttpContext ctx) =>
        {
            FitLockers.Remind(id, User(ctx));
            return Results.Ok(new { ok = 1 });
        });

        // Creation calls the same SaveLocker as the PUT route below, with id 0 in place of a route
        // id.
        setup.MapPost("/lockers", (FitLockerBody b) => Results.Ok(FitLockers.SaveLocker(0, b)));
        // The number of lockers AddRange reports is returned under the added field.
        setup.MapPost("/lockers/range", (FitLockerBulkBody b) => Results.Ok(new { added = FitLockers.AddRange(b) }));
        setup.MapPut("/lockers/{id:long}", (long id, FitLockerBody b) => Results.Ok(FitLockers.SaveLocker(id, b)));
        setup.MapDelete("/lockers/{id:long}", (long id) =>
        {
            FitLockers.DeleteLocker(id);
            // DeleteLocker returns nothing, so the response echoes the requested id.
            return Results.Ok(new { id });
        });
        setup.MapPut("/locker-settings", (FitLockerSettings s) => Results.Ok(FitLockers.SaveSettings(s)));
        // Cancelling sits on the setup group, while release, extend and move are on desk.
        setup.MapPost("/locker-rentals/{id:long}/cancel", (long id, ReasonBody b, HttpContext ctx)
            => Results.Ok(FitLockers.Cancel(id, b.Reason, User(ctx))));
    }
}
