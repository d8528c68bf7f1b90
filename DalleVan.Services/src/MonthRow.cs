/*
 * Declares immutable records holding one month's money and joining figures, and per-group totals.
 */
using Dapper;

namespace DalleVan.Services;

public sealed record MonthRow(string Label, string From, string To,
    double Billed, double Collected, double Refunded, double Net,
    int NewJoinings, int Renewals, double? Change);
    public sealed record GroupTotal(string Name, string Color, int Count, double Billed, double Collected);
