namespace Congregation.Core.Reporting;

/// <summary>The service year runs from September to August and is named by the year it ends in.</summary>
public static class ServiceYear
{
    public static int FromMonth(int year, int month) => month >= 9 ? year + 1 : year;
}
