using System.Diagnostics;
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using SaveBackups.Core;

namespace SaveBackups.Adapters;

/// <summary>The player's health, stamina, sanity and strength as the ending writes them.
///
/// Keeps the game's counters for the leading role's maximums in step with the role's own totals.</summary>
internal static class LiveMaxes
{
    static readonly AttrName[] Maxes = { AttrName.血量上限, AttrName.体力上限, AttrName.精神上限, AttrName.力量上限 };
    static readonly Stopwatch SinceTick = Stopwatch.StartNew();

    /// <summary>Reads the role's current maxima and writes any that differ to their counters, at most once a second.</summary>
    public static void Tick()
    {
        // Held to once a second, since this is called far more often and each pass reads every
        // maximum.
        if (SinceTick.Elapsed.TotalSeconds < 1) return;
        SinceTick.Restart();
        // Any missing link, such as no world or no leading role, ends the pass without writing.
        var role = GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.GetLeadingRole();
        var attrs = role == null ? null : AgentTools.GetAgentComponent<AttributeComponent>(role);
        if (attrs?.AttrDict == null) return;
        foreach (var attr in Maxes)
        {
            if (!attrs.AttrDict.ContainsKey(attr)) continue;
            int total = attrs.GetTotalValue_Int(attr);
            var key = LiveMax.Key((int)attr);
            // A total of zero or below is never written, and a counter already at the total is
            // left alone, so an unchanged value costs no write.
            if (total > 0 && GameCounter.GetCounter(key) != total) GameCounter.SetCounter(key, total);
        }
    }
}
