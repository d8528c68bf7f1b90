namespace DalleVan.Services;

/// <summary>Form fields for booking one PT session.</summary>
public sealed record FitPtBody(long MemberId, long TrainerId, string Date, string StartTime,
    int Minutes, string Focus, string Notes, string Status);

/// <summary>Form fields for recording a payout.</summary>
public sealed record FitPayoutBody(long TrainerId, string From, string To, double Amount,
    string PaidOn, string Mode, string Note);

/// <summary>Trainer commission rules.</summary>
public sealed record FitCommissionRules(double NewPct, double RenewalPct, double PtPct,
    double SessionRate);

/// <summary>
/// One earned-commission line — a join sale, a renewal, or a PT session.
/// </summary>
public sealed record CommissionItem(string Date, string Category, string MemberName,
    string MemberNo, string Reference, string Package, double Base, double Rate,
    bool Percent, double Commission);
