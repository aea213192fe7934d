/*
 * Wraps an Area for list binding: Address and DisplayName read through to it, and ProvinceGroup
 * gathers rows under one province name.
 */
namespace TorroVio.Models;

/// <summary>
/// 节点列表中的一行，IsSelected 由行内复选框绑定
/// </summary>
public class AreaItem
{
    public Area Area { get; set; } = new();

    public bool IsSelected { get; set; }

    public string? Address => Area.Address;

    public string DisplayName => Area.DisplayName;
}

public class ProvinceGroup
{
    public string ProvinceName { get; set; } = "";

    public List<AreaItem> Areas { get; set; } = [];
}
