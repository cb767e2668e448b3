/*
 * A two-level option tree of countries, each holding a code, a name and a list of provinces with a
 * code and a name. The lists start empty, so an absent section yields no choices instead of null.
 */
using System.Collections.Generic;

namespace ZenbeVo.Desktop.Models;

public sealed class TrespassLocationOptions
{
    public List<TrespassCountryOption> Countries { get; set; } = new();
}

public sealed class TrespassCountryOption
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<TrespassProvinceOption> Provinces { get; set; } = new();
}

public sealed class TrespassProvinceOption
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
