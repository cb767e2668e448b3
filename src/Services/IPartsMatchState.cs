using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The parts-match outcomes of this session, keyed by EMS file path.
/// </summary>
public interface IPartsMatchState
{
    IReadOnlyDictionary<string, EmsPartsMatchDto> Matches { get; }

    void Store(string key, EmsPartsMatchDto match, string? fingerprint = null);
}
