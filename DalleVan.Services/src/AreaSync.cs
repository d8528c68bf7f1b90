/*
 * Makes the active, non-ADMS devices of one area hold the same people, fingerprints and faces. A
 * first pass reads every reachable device, merges its records into shared union dictionaries and
 * records what that device already had. A second pass writes to each device only the records it
 * lacks and counts the successful writes. The whole union must be built before any writing starts.
 * A semaphore lets only one sync run at a time, and AfterEnrol starts a sync in the background.
 */
using DalleVan.Core;
using DalleVan.Data;
using StandaloneBridge.ComBridge;
using StandaloneBridge.Models;

namespace DalleVan.Services;

/// <summary>
/// Data Area — make the machines of one area agree.
/// Reads the area's machines' enrolled people over the biometric protocol,
/// takes the union, and writes what is missing to each one.
/// </summary>
public static class AreaSync
{
    /// <summary>
    /// Devices is the filtered device count on the early return, and the reachable count otherwise.
    /// Users, Fingers and Faces count successful writes only.
    /// </summary>
    public sealed record Result(string Area, int Devices, int Users, int Fingers, int Faces, List<string> Messages);

    /// <summary>
    /// WaitAsync(0) does not wait, so a second caller gets an error instead of queuing behind the
    /// running sync.
    /// </summary>
    private static readonly SemaphoreSlim Busy = new(1, 1);

    public static async Task<Result> RunAsync(long areaId)
    {
        var area = AdmsService.Areas().FirstOrDefault(a => a.Id == areaId)
            ?? throw new FitValidationException("Area not found.", 404);
        var devices = Repo.Devices().Where(d => d.Active && !d.IsAdms && d.AreaId == areaId).ToList();
        var msgs = new List<string>();
        // This check runs before the semaphore is taken, so the early return needs no release.
        if (devices.Count < 2)
            return new Result(area.Name, devices.Count, 0, 0, 0,
                new List<string> { "The area needs at least two active devices (read on port 4370)." });
        if (!await Busy.WaitAsync(0))
            throw new FitValidationException("An area sync is already running.", 400);
        try
        {
            // Gather what each machine holds.
            var reachable = new List<Device>();
            var users = new Dictionary<int, UserEntry>();
            // Keyed by (pin, finger index), so TryAdd keeps the template from the first device
            // that reported it.
            var fingers = new Dictionary<(int Pin, int Finger), FingerprintTemplate>();
            var faces = new Dictionary<int, FaceTemplate>();
            // Per device id, this records what each device held when it was read. The write pass
            // subtracts these sets from the unions.
            var held = new Dictionary<long, (HashSet<int> Users, HashSet<(int Pin, int Finger)> Fingers, HashSet<int> Faces)>();
            foreach (var d in devices)
            {
                try
                {
                    // A skipped device gets no held entry and is not added to reachable, so
                    // nothing is written to it.
                    if (!await DeviceService.ProbeAsync(d)) { msgs.Add(d.Name + ": not reachable — skipped"); continue; }
                    await DeviceService.RunAsync(d, async s =>
                    {
                        var us = DeviceService.Unwrap(await s.GetUsersAsync(), "Read users");
                        var pins = us.Select(u => u.enrollNumber).Distinct().ToList();
                        var fps = pins.Count == 0 ? new List<FingerprintTemplate>()
                            : DeviceService.Unwrap(await s.GetFingerprintsAsync(pins), "Read fingerprints");
                        var faceUsers = pins.Count == 0 ? new HashSet<int>()
                            : DeviceService.Unwrap(await s.GetFaceUsersAsync(pins), "Read faces");
                        // The first device's entry for a pin is kept, unless it has no name and a
                        // later one does. For example, if device A lists pin 7 with no name and
                        // device B lists it as "Ann", B's entry is kept.
                        foreach (var u in us)
                            if (!users.ContainsKey(u.enrollNumber) || (string.IsNullOrEmpty(users[u.enrollNumber].name) && !string.IsNullOrEmpty(u.name)))
                                users[u.enrollNumber] = u;
                        foreach (var f in fps) fingers.TryAdd((f.enrollNumber, f.fingerIndex), f);
                        foreach (var pin in faceUsers)
                        {
                            if (faces.ContainsKey(pin)) continue;
                            // Each flag is tried in turn, and the first template with a positive
                            // length is kept. A pin for which neither flag yields a template is
                            // still counted in this device's held faces but never enters the
                            // union.
                            foreach (var flag in new[] { 50, 0 })
                            {
                                var r = await s.GetFaceAsync(pin, flag);
                                if (r.ok && r.data is { templateLength: > 0 }) { faces[pin] = r.data!; break; }
                            }
                        }
                        held[d.Id] = (us.Select(u => u.enrollNumber).ToHashSet(),
                            fps.Select(f => (f.enrollNumber, f.fingerIndex)).ToHashSet(), faceUsers);
                        return true;
                    });
                    reachable.Add(d);
                }
                catch (Exception ex) { msgs.Add(d.Name + ": " + ex.Message); }
            }
            // With fewer than two devices read there is nothing to compare, so the method returns
            // before any write.
            if (reachable.Count < 2)
            {
                msgs.Add("Fewer than two devices could be read — nothing was copied.");
                return new Result(area.Name, reachable.Count, 0, 0, 0, msgs);
            }
            // Write what each machine lacks.
            int nu = 0, nf = 0, nface = 0;
            foreach (var d in reachable)
            {
                var have = held[d.Id];
                var needUsers = users.Values.Where(u => !have.Users.Contains(u.enrollNumber)).ToList();
                var needFingers = fingers.Values.Where(f => !have.Fingers.Contains((f.enrollNumber, f.fingerIndex))).ToList();
                var needFaces = faces.Values.Where(f => !have.Faces.Contains(f.enrollNumber)).ToList();
                // A device that already has everything is not opened again.
                if (needUsers.Count + needFingers.Count + needFaces.Count == 0) continue;
                try
                {
                    await DeviceService.RunAsync(d, async s =>
                    {
                        foreach (var u in needUsers) if ((await s.SetUserAsync(u)).ok) nu++;
                        if (needFingers.Count > 0)
                        {
                            var bad = DeviceService.Unwrap(await s.SetFingerprintsAsync(needFingers), "Write fingerprints");
                            // The returned list holds the rejected templates. If 5 are sent and 1
                            // is rejected, nf grows by 4.
                            nf += needFingers.Count - bad.Count;
                        }
                        foreach (var f in needFaces)
                            if ((await s.SetFaceAsync(f.enrollNumber, f.faceIndex, f.templateData)).ok) nface++;
                        return true;
                    });
                    // This line reports how many records were attempted, which can be more than
                    // the success counts added above.
                    msgs.Add($"{d.Name}: +{needUsers.Count} user(s), +{needFingers.Count} finger(s), +{needFaces.Count} face(s)");
                }
                catch (Exception ex) { msgs.Add(d.Name + ": " + ex.Message); }
            }
            AppLog.Info($"Area sync '{area.Name}': {nu} user(s), {nf} finger(s), {nface} face(s) copied. {string.Join(" | ", msgs)}");
            return new Result(area.Name, reachable.Count, nu, nf, nface, msgs);
        }
        finally { Busy.Release(); }
    }

    // After enrolment on one machine, pull the new templates to the other machines of the area.
    public static void AfterEnrol(Device d)
    {
        if (d.IsAdms || d.AreaId is not { } area) return;
        // The sync runs fire-and-forget. If another sync is running, the thrown error is logged,
        // and the returned Result is discarded.
        _ = Task.Run(async () =>
        {
            try { await RunAsync(area); }
            catch (Exception ex) { AppLog.Info("Area sync after enrolment failed: " + ex.Message); }
        });
    }

    private static readonly int[] Slots = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
}
