using System.Reflection;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Tests.Core;

/// <summary>An in-memory repository answering only the members the Core rules under test call.</summary>
public class FakeRepository : DispatchProxy
{
    public List<DutyType> DutyTypes { get; } = [];
    public GlobalPermissionGrant? Grant { get; set; }
    public List<MenuPermission> Menus { get; } = [];

    public static (ICongregationRepository Repo, FakeRepository Data) Create()
    {
        var repo = DispatchProxy.Create<ICongregationRepository, FakeRepository>();
        return (repo, (FakeRepository)(object)repo);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "GetAllDutyTypesAsync" => Task.FromResult<IReadOnlyList<DutyType>>(DutyTypes.ToList()),
        "SaveDutyTypeAsync" => Save(DutyTypes, (DutyType)args![0]!),
        "FindGlobalPermissionGrantAsync" => Task.FromResult(Grant),
        "GetMenuPermissionsForPersonAsync" => Task.FromResult<IReadOnlyList<MenuPermission>>(Menus),
        _ => throw new NotSupportedException(method.Name),
    };

    private static Task Save<T>(List<T> list, T item)
    {
        list.Add(item);
        return Task.CompletedTask;
    }
}
