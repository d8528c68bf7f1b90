/*
 * Declares small immutable positional records nested in the FitnessApi class, each holding a few
 * typed values under one name.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace DalleVan.Web;

public static partial class FitnessApi
{
    public sealed partial record MarkAllBody(string Status, bool CheckedInOnly);
    public sealed record MonthsBody(int Months);
    public sealed record LockerIdBody(long LockerId);
    public sealed record PointsBody(int Points, string? Note);
    public sealed record DoneBody(bool Done);
    public sealed record EmailBody(string To);
    /// <summary>
    /// Answers maps each key to a raw JsonElement, so each answer can keep any JSON shape until
    /// code reads it.
    /// </summary>
    public sealed record AnswerBody(string M, long? MemberId, Dictionary<string, JsonElement> Answers);
    public sealed record PortalAccessBody(string Action, bool Sms);
}
