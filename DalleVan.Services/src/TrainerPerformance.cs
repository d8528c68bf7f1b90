namespace DalleVan.Services;

/// <summary>
/// How a trainer performs across the six sales areas in one period - the numbers behind the "Sell performance" report section and the
/// trainers' sell / commission performance board.
///
/// New = first-ever membership sold; Renewal = a later membership extension; RenewedOfExpired - expired members who renewed in the period;
/// RenewalRate = RenewedOfExpired / Expired (null when there were no expiries to convert - an honest blank, not a 0% which would read as
/// "never renews"); PtSessions = paid PT sessions delivered by this trainer; MemberVisits = gym visits by their members.
///
/// Revenue and Commission reuse this trainer's own pay-per-trainer rule from Settings, so a trainer never sees another trainer's rates -
/// they're an isolated recipient, like the rest of the gym-floor data.
/// </summary>
public sealed record TrainerPerformance(long TrainerId, string Trainer, bool Active, int ActiveMembers, int NewMembers, int Renewals, int Expired, int RenewedOfExpired, double? RenewalRate, int PtSessions, int MemberVisits, double Revenue,
    double Commission);
