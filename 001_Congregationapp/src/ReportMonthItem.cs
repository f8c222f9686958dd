namespace Congregation.App;

/// <summary>One month of the report pages' month list; <see cref="Label"/> is what the list shows.</summary>
public sealed record ReportMonthItem(int Year, int Month, string Label);
