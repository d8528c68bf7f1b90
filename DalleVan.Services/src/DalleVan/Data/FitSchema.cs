namespace DalleVan.Data;
/// <summary>
/// One schema drives the update/edit screen (Flexi-Master Editor) — a new table or field is a new row, not new code.
/// </summary>
public sealed record FitCol(string Column, string Label, FitKind Kind = FitKind.Text, bool Required = false, string[]? Options = null, bool Upper = false);

/// <summary>
/// Each editable table is one entry; OrderBy sets its sort order.
/// </summary>
public sealed record FitMaster(string Key, string Table, string Title, string OrderBy, params FitCol[] Cols);

/// <summary>How a master column is edited and checked on save.</summary>
public enum FitKind { Text, Int, Money, Date, Time, Bool, Ref }
