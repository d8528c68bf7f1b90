using DalleVan.Data;
using DalleVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace DalleVan.Web;

/// <summary>Routes for Access mode - all under /api/admin, all logged in.</summary>
public static class AccessApi
{
    /// <summary>Connections that failed without switching anything off - shown in their own list.</summary>
    private static IEnumerable<object> Waiting() =>
        AccessRepo.Pending().Select(p => new
        {
            p.DeviceId, p.DeviceName, p.EmployeeId, p.Pin, p.Name, p.Error, p.Stopped,
        });

    public static void MapAccess(this RouteGroupBuilder admin)
    {
        /// <summary>Everything the screen needs in one call.</summary>
        admin.MapGet("/access", () =>
        {
            // Inactive staff still holding a group are listed so they can be moved out, because
            // deleting a group counts them too.
            var groups = AccessRepo.StaffGroups();
            var shifts = Repo.Shifts();
            // This is null when no shift holds Default, and staff without a shift then show no
            // shift.
            var fallback = shifts.FirstOrDefault(s => s.IsDefault);
            // Only active devices count here. ADMS devices are counted but not listed.
            var locks = Repo.Devices().Where(d => d.Active).ToList();
            return Results.Ok(new
            {
                schedules = AccessRepo.Schedules(),
                groups = AccessRepo.Groups(),
                staff = Repo.Employees().Where(e => e.Active || groups.ContainsKey(e.Id)).Select(e => new
                {
                    e.Id, e.DevicePin, e.Name, e.DepartmentName,
                    // A staff member with no shift falls to whichever shift holds Default.
                    e.Active, shiftId = e.ShiftId ?? fallback?.Id, shiftName = e.ShiftName ?? fallback?.Name,
                    group = groups.TryGetValue(e.Id, out var g) ? g : (int?)null,
                }),
                // Backup decides this column: with one the box has been changed, without one
                // there was never anything to keep.
                devices = locks.Where(d => !d.IsAdms).Select(d => new
                {
                    d.Id, d.Name, d.Ip, d.Port, backupAt = AccessRepo.Backup(d.Id)?.TakenAt,
                }),
                admsCount = locks.Count(d => d.IsAdms),
                log = AccessRepo.Log(50),
                autoSend = AccessRepo.AutoSend,
                waiting = Waiting(),
            });
        });

        /// <summary>Connections that failed and are still waiting.</summary>
        admin.MapGet("/access/pending", () => Results.Ok(Waiting()));

        /// <summary>Tell the sender to try them again now.</summary>
        admin.MapPost("/access/pending/retry", () =>
        {
            AccessAutoSend.SendAgain();
            return Results.Ok();
        });

        // Clears only the ones that were stopped.
        admin.MapDelete("/access/pending", () =>
        {
            AccessRepo.PendingClear(stoppedOnly: true);
            return Results.Ok();
        });

        /// <summary>The switch for sending settings to a device automatically, in the background,
        /// as soon as something changes. Switching it off clears the waiting list.</summary>
        admin.MapPost("/access/auto-send", (AutoSendBody body) =>
        {
            AccessRepo.AutoSend = body.On;
            // Switching off clears the whole waiting list, not only the stopped entries as the
            // DELETE route does.
            if (!body.On) AccessRepo.PendingClear();
            return Results.Ok();
        });

        /// <summary>Add a schedule at a chosen number.</summary>
        admin.MapPost("/access/schedules", (AccessSchedule body) =>
        {
            var s = AccessRules.Validate(body);
            // Adding never overwrites an existing slot. Changes go through PUT.
            if (AccessRepo.Schedules().Any(x => x.Slot == s.Slot))
                throw new ApiException($"Schedule No. {s.Slot} already exists.");
            AccessRepo.Save(s);
            return Results.Ok(s);
        });

        admin.MapPut("/access/schedules/{slot:int}", (int slot, AccessSchedule body) =>
        {
            // A missing slot gives 404 before the body is validated.
            if (AccessRepo.Schedules().All(x => x.Slot != slot))
                throw new ApiException("Schedule not found.", 404);
            // The slot in the route always wins over any slot in the body.
            var s = AccessRules.Validate(body with { Slot = slot });
            AccessRepo.Save(s);
            return Results.Ok(s);
        });

        // Refused while a group uses the schedule.
        admin.MapDelete("/access/schedules/{slot:int}", (int slot) =>
        {
            var used = AccessRepo.Groups().FirstOrDefault(g => g.Slots.Contains(slot));
            if (used != null)
                throw new ApiException($"Schedule {slot} is used by group \"{used.Name}\". "
                                       + "Change that group first.");
            AccessRepo.DeleteSchedule(slot);
            return Results.Ok();
        });

        /// <summary>Create a group from a shift - two schedules and one group on the first free
        /// numbers. Optionally puts every active staff member on that shift into the group.</summary>
        admin.MapPost("/access/from-shift", (AccessShiftInput body, HttpContext ctx) =>
        {
            var schedules = AccessRepo.Schedules();
            var groups = AccessRepo.Groups();
            // Schedule numbers come from 2 to 50 and group numbers from 2 to 99, so
            // 1 is never handed out here. If schedules 2, 3 and 5 exist, the new pair gets 4 and
            // 6.
            var free = Enumerable.Range(AccessRules.FirstSlot, AccessRules.LastSlot - AccessRules.FirstSlot + 1)
                .Except(schedules.Select(x => x.Slot)).Take(2).ToList();
            var group = Enumerable.Range(AccessRules.FirstGroup, AccessRules.LastGroup - AccessRules.FirstGroup + 1)
                .Except(groups.Select(x => x.No)).FirstOrDefault();
            // FirstOrDefault gives 0 when every group number is taken, and 0 lies outside the
            // range, so 0 means "none free".
            if (free.Count < 2 || group == 0)
                throw new ApiException("No free schedule or group number left.");
            var (start, end) = AccessRules.FromShift(body, free[0], free[1]);
            // The name is checked before anything is saved, so a clashing name leaves no stray
            // schedules or group behind.
            var name = body.Name.Trim();
            if (groups.Any(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new ApiException("A group with this name already exists.");
            // Both schedules go in before the group that names their slots.
            AccessRepo.Save(start);
            AccessRepo.Save(end);
            var created = new AccessGroup(group, name, start.Slot, end.Slot, 0, true);
            AccessRepo.Save(created);
            var moved = 0;
            // Without AssignShiftId only the schedules and group are made, and assigned stays 0.
            if (body.AssignShiftId is long shiftId)
            {
                // Active staff only - those on this shift, or on the default one when they have none.
                var fallback = Repo.Shifts().FirstOrDefault(s => s.IsDefault)?.Id;
                var ids = Repo.Employees(activeOnly: true)
                    .Where(e => (e.ShiftId ?? fallback) == shiftId)
                    .Select(e => e.Id).ToList();
                // The stored assignment is written before anything is queued for the devices.
                AccessRepo.Assign(ids, created.No, ctx.User.Identity?.Name);
                // Straight to the panels as well.
                AccessAutoSend.Queue(ids, created.No, ctx.User.Identity?.Name);
                moved = ids.Count;
            }
            return Results.Ok(new { group = created, assigned = moved });
        });

        admin.MapPost("/access/groups", (AccessGroup body) =>
        {
            var g = AccessRules.Validate(body, AccessRepo.Schedules());
            if (AccessRepo.Groups().Any(x => x.No == g.No))
                throw new ApiException($"Group No. {g.No} already exists.");
            AccessRepo.Save(g);
            return Results.Ok(g);
        });

        admin.MapPut("/access/groups/{no:int}", (int no, AccessGroup body) =>
        {
            if (AccessRepo.Groups().All(x => x.No != no))
                throw new ApiException("Group not found.", 404);
            var g = AccessRules.Validate(body with { No = no }, AccessRepo.Schedules());
            AccessRepo.Save(g);
            return Results.Ok(g);
        });

        // Refused while anyone is in it.
        admin.MapDelete("/access/groups/{no:int}", (int no) =>
        {
            // Counts every staff member holding this number, active or not.
            var users = AccessRepo.StaffGroups().Values.Count(g => g == no);
            if (users > 0)
                throw new ApiException($"{users} staff are in this group. Move them to another group first.");
            AccessRepo.DeleteGroup(no);
            return Results.Ok();
        });

        /// <summary>Put the ticked staff into a group.</summary>
        admin.MapPost("/access/assign", (AssignBody body, HttpContext ctx) =>
        {
            if (body.EmployeeIds is not { Count: > 0 })
                throw new ApiException("Tick at least one staff member.");
            // 1 is all-open and always exists; anything else must already be made.
            if (body.GroupNo is int no and not AccessRules.OpenGroup &&
                AccessRepo.Groups().All(g => g.No != no))
                throw new ApiException($"Group {no} does not exist.");
            AccessRepo.Assign(body.EmployeeIds, body.GroupNo, ctx.User.Identity?.Name);
            // Straight to the panels, and the names of those it goes to are returned.
            var sent = AccessAutoSend.Queue(body.EmployeeIds, body.GroupNo, ctx.User.Identity?.Name);
            // Returns the names of the devices the change was queued for.
            return Results.Ok(new { sentTo = sent.Select(d => d.Name) });
        });

        /// <summary>Whether a staff member would be let in on a given day and time - changes nothing.</summary>
        admin.MapPost("/access/punch-test", (PunchTestBody body) =>
        {
            // Inactive staff can be tested as well.
            if (Repo.Employees().All(e => e.Id != body.EmployeeId))
                throw new ApiException("Choose a staff member.");
            // Staff with no group give a null number and a null group. Group 1 may have no stored
            // record, so the number is passed on separately.
            var no = AccessRepo.StaffGroups().TryGetValue(body.EmployeeId, out var g) ? g : (int?)null;
            return Results.Ok(AccessRules.Evaluate(no,
                AccessRepo.Groups().FirstOrDefault(x => x.No == no),
                AccessRepo.Schedules(), body.Day, body.Time));
        });

        /// <summary>What will go (or went) where on the last send - shown on the page.</summary>
        admin.MapGet("/access/plan", () => Results.Ok(AccessSync.Plan()));

        /// <summary>Compare the lock with what it should hold - changes nothing.</summary>
        admin.MapPost("/access/devices/{id:long}/check", async (long id, HttpContext ctx) =>
            Results.Ok(await AccessSync.CheckAsync(Dev(id), User(ctx))));

        /// <summary>Write the settings in, and a backup of what the lock had before when there
        /// was none already.</summary>
        admin.MapPost("/access/devices/{id:long}/sync", async (long id, SyncBody body, HttpContext ctx) =>
            Results.Ok(await AccessSync.SyncAsync(Dev(id), body.SetClock, User(ctx))));

        // The test and the recovery.
        admin.MapPost("/access/devices/{id:long}/verify", async (long id, HttpContext ctx) =>
            Results.Ok(await AccessSync.VerifyAsync(Dev(id), User(ctx))));
        admin.MapPost("/access/devices/{id:long}/restore", async (long id, HttpContext ctx) =>
            Results.Ok(await AccessSync.RestoreAsync(Dev(id), User(ctx))));

        /// <summary>Give up on a saved backup, for a box that was returned to factory settings.</summary>
        admin.MapDelete("/access/devices/{id:long}/backup", (long id, HttpContext ctx) =>
        {
            // An unknown device gives 404 before the backup is looked at.
            var d = Dev(id);
            if (AccessRepo.Backup(id) == null) throw new ApiException("This device has no backup.");
            // Saving null is how the backup is forgotten.
            AccessRepo.SaveBackup(id, null);
            AccessRepo.AddLog(d, "Forget Backup", true,
                "The saved earlier settings were discarded.", User(ctx));
            return Results.Ok();
        });
    }

    /// <summary>
    /// Any stored device is accepted here, active or not, although the screen lists only active
    /// ones.
    /// </summary>
    internal static Device Dev(long id) =>
        Repo.Devices().FirstOrDefault(d => d.Id == id) ?? throw new ApiException("Device not found.", 404);

    internal static string? User(HttpContext ctx) => ctx.User.Identity?.Name;

    /// <summary>Staff to move and the group they go to.</summary>
    public sealed record AssignBody(List<long> EmployeeIds, int? GroupNo);

    /// <summary>Whether the device clock is set as well.</summary>
    public sealed record SyncBody(bool SetClock);

    /// <summary>Who is tried, and when.</summary>
    public sealed record PunchTestBody(long EmployeeId, int Day, string Time);

    public sealed record AutoSendBody(bool On);
}
