namespace DalleVan.Services;

/// <summary>Input for changing a subscription's batch / trainer / package.</summary>
public sealed record FitChangeRequest(long PackageId, string Date,
                                      long? TrainerId, long? BatchId, string? Notes);

/// <summary>Input for freezing a subscription.</summary>
public sealed record FitFreezeRequest(string FromDate, int Days, string Reason);

/// <summary>Input for transferring a subscription to another member.</summary>
public sealed record FitTransferRequest(long ToMemberId, string Date, double? Fee, string? Notes);

/// <summary>Input for cancelling a subscription.</summary>
public sealed record FitCancelRequest(string Date, string? Reason);

/// <summary>Preview of a change / transfer's calculation.</summary>
public sealed record FitChangeQuote(string OldPackage, string NewPackage, string Date,
                                    string NewEnd, int UnusedDays, int PaidDays,
                                    double OldValue, double Credit, double NewFee,
                                    double Difference, string Kind);
