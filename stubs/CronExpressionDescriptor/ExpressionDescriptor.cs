// Replacement for the CronExpressionDescriptor package, which the registry here does not serve.
// Only the one member the product calls (ExpressionDescriptor.GetDescription) is written: it turns
// a Quartz cron expression (seconds minutes hours day-of-month month day-of-week [year]) into words.
namespace CronExpressionDescriptor;

public static class ExpressionDescriptor
{
    private static readonly string[] Months = ["", "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"];
    private static readonly string[] Days = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"];

    public static string GetDescription(string expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
            throw new ArgumentException("The cron expression is empty.", nameof(expression));

        var parts = expression.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 5) parts = ["0", .. parts];
        if (parts.Length is < 6 or > 7)
            throw new FormatException($"Expected 5 to 7 fields, got {parts.Length}.");

        var text = new List<string> { DescribeTime(parts[0], parts[1], parts[2]) };
        if (!IsAny(parts[3])) text.Add("on day " + Field(parts[3], "day", null) + " of the month");
        if (!IsAny(parts[5])) text.Add("on " + Field(parts[5], "day of the week", Days));
        if (!IsAny(parts[4])) text.Add("in " + Field(parts[4], "month", Months));
        if (parts.Length == 7 && !IsAny(parts[6])) text.Add("in " + Field(parts[6], "year", null));
        return string.Join(", ", text.Where(t => t.Length > 0));
    }

    private static bool IsAny(string field) => field is "*" or "?";

    private static string DescribeTime(string seconds, string minutes, string hours)
    {
        if (IsPlain(seconds) && IsPlain(minutes) && IsPlain(hours))
            return $"At {int.Parse(hours):00}:{int.Parse(minutes):00}" + (seconds == "0" ? "" : $":{int.Parse(seconds):00}");

        var text = new List<string>();
        text.Add(IsAny(seconds) ? "Every second" : seconds == "0" ? "" : "At second " + Field(seconds, "second", null));
        if (!IsAny(minutes) || text[0].Length == 0)
            text.Add(IsAny(minutes) ? "every minute" : "at minute " + Field(minutes, "minute", null));
        if (!IsAny(hours)) text.Add("past hour " + Field(hours, "hour", null));
        var joined = string.Join(", ", text.Where(t => t.Length > 0));
        return char.ToUpperInvariant(joined[0]) + joined[1..];
    }

    private static bool IsPlain(string field) => field.All(char.IsDigit);

    private static string Field(string field, string unit, string[] names)
    {
        if (field.Contains(','))
            return string.Join(" and ", field.Split(',').Select(f => Field(f, unit, names)));
        if (field.Contains('/'))
        {
            var step = field.Split('/');
            var start = step[0] is "*" or "0" or "" ? "" : " starting at " + Name(step[0], names);
            return $"every {step[1]} {unit}s{start}";
        }
        if (field.Contains('-'))
        {
            var range = field.Split('-');
            return $"{Name(range[0], names)} through {Name(range[1], names)}";
        }
        if (field == "L") return "the last " + unit;
        if (field.EndsWith('W')) return "the weekday nearest day " + field.TrimEnd('W');
        if (field.Contains('#'))
        {
            var nth = field.Split('#');
            return $"the {nth[1]}. {Name(nth[0], names)} of the month";
        }
        return Name(field, names);
    }

    private static string Name(string value, string[] names)
    {
        if (names == null) return value;
        if (int.TryParse(value, out var index))
            return names == Days ? names[Math.Clamp(index - 1, 0, 6)] : names[Math.Clamp(index, 1, 12)];
        return value.Length >= 3 ? names.FirstOrDefault(n => n.StartsWith(value[..3], StringComparison.OrdinalIgnoreCase)) ?? value : value;
    }
}
