using System.Text.Json;

namespace DalleVan.Services;

/// <summary>One question on a fitness survey.</summary>
public sealed record FitQuestion(string Id, string Text, string Type, List<string> Options, bool Required);

/// <summary>The editable body of a fitness survey.</summary>
public sealed record FitSurveyBody(string Title, string Intro, List<FitQuestion> Questions, bool Active = true);

/// <summary>
/// Fitness-to-work survey. Each survey has its own public link token and keeps its
/// questions as JSON.
/// </summary>
public sealed class FitSurvey
{
    public long Id { get; set; }
    public string Token { get; set; } = "";
    public string Title { get; set; } = "";
    public string Intro { get; set; }
    /// <summary>JSON: <c>[{Id, Text, Type, Options:[...], Required:bool}]</c></summary>
    public string Questions { get; set; } = "[]";
    public string CreatedBy { get; set; }
    public string CreatedAt { get; set; }
    public bool Active { get; set; } = true;
    public int Responses { get; set; }

    /// <summary>
    /// Web defaults match property names case-insensitively, so "id" and "Id" keys both bind.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Parses Questions on every read, so edits to the returned list never reach the stored JSON.
    /// Stored "null" gives an empty list; malformed JSON throws.
    /// </summary>
    public List<FitQuestion> QuestionList =>
        JsonSerializer.Deserialize<List<FitQuestion>>(Questions, Json) ?? new();
}
