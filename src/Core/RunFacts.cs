namespace SaveBackups.Core;

/// <summary>
/// 读到的一个存档里记载的进展。
/// </summary>
public sealed record RunFacts(
    string FileName, string Name, Progress Progress,
    int SurvivorId, int PresetId, bool IsFinished)
{
}
