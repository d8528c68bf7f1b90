/*
 * Writes and reads the staff spreadsheet. WriteTemplate puts down a bold header row and one
 * example row. Import reads the first worksheet, skips its first used row as the header, checks
 * each row, and updates the employee with the same device PIN or creates a new one. A bad row adds
 * an error message and is skipped without stopping the import.
 */
using ClosedXML.Excel;
using DalleVan.Core;
using DalleVan.Data;

namespace DalleVan.Services;

/// <summary>
/// Added and Updated count saved rows; Errors holds one message per skipped row.
/// </summary>
public sealed record StaffImportResult(int Added, int Updated, List<string> Errors);

/// <summary>Staff (people) Excel format: template and import. Columns are device PIN, name, ranking,
/// department, post, mobile, date, gender, mode, email and branch.</summary>
public static class StaffExcel
{
    /// <summary>
    /// Position i is column i + 1, and Import reads the same fields by those 1-based column
    /// numbers.
    /// </summary>
    public static readonly string[] Headers =
        ["Device ID", "Name", "Ranking Order", "Department", "Post", "Mobile",
         "Attendance Date (yyyy-mm-dd)", "Gender", "Mode", "Email", "Branch"];

    public static void WriteTemplate(Stream output)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Staff");
        for (var i = 0; i < Headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = Headers[i];
            ws.Cell(1, i + 1).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml("#efefef"));
        }
        object?[] example = [1, "Sample Person", 1, "Administration", "Officer", "98XXXXXXXX",
                              "2024-04-13", "Male", "Permanent", "staff@company.example", "Head Office"];
        // FromObject keeps numbers as numeric cells and strings as text.
        for (var i = 0; i < example.Length; i++) ws.Cell(2, i + 1).Value = XLCellValue.FromObject(example[i]);
        ws.Columns().AdjustToContents();
        wb.SaveAs(output);
    }

    public static StaffImportResult Import(Stream input)
    {
        int added = 0, updated = 0;
        var errors = new List<string>();

        using var wb = new XLWorkbook(input);
        var ws = wb.Worksheets.First();
        var departments = Repo.Departments().ToDictionary(d => d.Name, StringComparer.OrdinalIgnoreCase);

        // RowsUsed leaves out blank rows, and Skip(1) drops the first used one as the header.
        foreach (var row in ws.RowsUsed().Skip(1))
        {
            int r = row.RowNumber();
            // S trims the formatted cell text, R turns blank into null, and Enum returns the
            // allowed list's own spelling on a case-insensitive match, or null.
            string S(int i) => row.Cell(i).GetFormattedString().Trim();
            string? R(int i) => string.IsNullOrWhiteSpace(S(i)) ? null : S(i);
            string? Enum(int i, string[] allowed) => allowed.FirstOrDefault(a => a.Equals(S(i), StringComparison.OrdinalIgnoreCase));

            // The PIN must parse as a positive whole number, so "0", "-3" or "12.5" reject the
            // row.
            if (!long.TryParse(S(1), out var pin) || pin <= 0) { errors.Add($"Row {r}: invalid Device ID \"{S(1)}\""); continue; }
            if (string.IsNullOrEmpty(S(2))) { errors.Add($"Row {r}: name is empty"); continue; }
            // Staff and fitness members share the device ID space, as on the staff form.
            if (Repo.MemberNameByPin(pin) is { } member) { errors.Add($"Row {r}: Device ID {pin} is used by fitness member {member}"); continue; }

            // A match on PIN is updated in place; otherwise the new employee keeps Id 0, which
            // marks it as added.
            var emp = Repo.EmployeeByPin(pin) ?? new Employee { DevicePin = pin };
            bool isNew = emp.Id == 0;
            emp.Name = S(2);
            // The rank is only overwritten by a parseable non-negative number, so a blank cell
            // keeps an existing employee's rank.
            if (int.TryParse(S(3), out var rank) && rank >= 0) emp.RankOrder = rank;
            else if (isNew) emp.RankOrder = Repo.NextRank();   // new staff: hidden ranking number
            if (R(4) is { } deptName)
            {
                // An unknown department name is saved and cached, so later rows with the same name
                // in any case reuse it.
                if (!departments.TryGetValue(deptName, out var dept)) { dept = new Department { Name = deptName }; Repo.Save(dept); departments[deptName] = dept; }
                emp.DepartmentId = dept.Id;
            }
            // Blank optional cells keep the employee's current values rather than clearing them.
            emp.Designation = R(5) ?? emp.Designation;
            emp.Phone = R(6) ?? emp.Phone;
            var dateCell = row.Cell(7);
            // A real date cell is read directly; text is parsed, and text that fails to parse
            // leaves JoinDate as it was.
            if (dateCell.DataType == XLDataType.DateTime) emp.JoinDate = Fmt.ToDb(DateOnly.FromDateTime(dateCell.GetDateTime()));
            else if (DateOnly.TryParse(S(7), out var jd)) emp.JoinDate = Fmt.ToDb(jd);
            // Text not in the allowed lists leaves the current gender or mode unchanged.
            emp.Gender = Enum(8, Employee.Genders) ?? emp.Gender;
            emp.EmploymentMode = Enum(9, Employee.Modes) ?? emp.EmploymentMode;
            emp.Email = R(10) ?? emp.Email;
            emp.Branch = R(11) ?? emp.Branch;

            Repo.Save(emp);
            if (isNew) added++; else updated++;
        }
        return new StaffImportResult(added, updated, errors);
    }
}
