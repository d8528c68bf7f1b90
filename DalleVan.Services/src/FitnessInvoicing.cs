/*
 * Describes an invoice request: a member, dates, notes and lines, each a quantity at a rate with
 * an optional kind.
 */
using Dapper;
using System.Collections.Generic;

namespace DalleVan.Services;

public sealed record FitBillLine(string Description, double Qty, double Rate,
                                 string Kind = null);

public sealed record FitBillRequest(long MemberId, string Date, string DueDate,
                                    List<FitBillLine> Lines, string Notes);
