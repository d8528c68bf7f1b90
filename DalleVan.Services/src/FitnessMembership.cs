/*
 * Carries the inputs for recording a member payment or refund, and an account's due, credit,
 * overdue and fine totals; a payment's InvoiceId may be null.
 */
using Dapper;

namespace DalleVan.Services;

public sealed record FitPayRequest(long MemberId, double Amount, string Date,
                                   string Mode, string Reference, string Notes,
                                   long? InvoiceId, string NextDueDate);

public sealed record FitRefundRequest(long MemberId, double Amount, string Date,
                                      string Mode, string Reference, string Reason);

public sealed record FitAccount(double Due, double Credit, double Overdue,
                                double FineDue);
