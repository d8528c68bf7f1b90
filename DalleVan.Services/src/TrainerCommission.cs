using System.Collections.Generic;

namespace DalleVan.Services;

/// <summary>
/// A trainer's commission for one calendar month, computed from the pay- per-trainer rules in Settings: new signups, renewals, PT sales, and
/// paid PT sessions.
/// </summary>
public sealed record TrainerCommission(long TrainerId, string Trainer, double NewBase, double NewCommission, double RenewalBase, double RenewalCommission, double PtSaleBase, double PtSaleCommission, int Sessions, double SessionCommission, double Total, double Paid,
    double Balance, List<CommissionItem> Items);
