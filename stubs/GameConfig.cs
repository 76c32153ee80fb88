// Stand-in for the game's config tables: a few survivors and items, each named through a small language
// table in Chinese and English, and the language the game is shown in.
using ExiledToolkit.Game;
using IL = Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate;

public enum LanguageType { zh_CN, zh_TW, English }

public class Config_PlayerSelect
{
    public int ID;
    public string Name, Name_Local, NpcPic, BgPic;
}

public class Config_Item
{
    public int ID;
    public string ItemName, ItemName_Local, WebIcon, Icon;
}

public class ConfigManager
{
    public LanguageType CurLanguage = LanguageType.English;
    public IL.Dictionary<int, Config_PlayerSelect> _Config_PlayerSelect_Dict = new();
    public IL.Dictionary<int, Config_Item> _Config_Item_Dict = new();
    readonly Dictionary<string, (string Zh, string En)> _language = new();

    public ConfigManager()
    {
        Survivor(1, "林默", "Lin Mo", "npc_linmo", "bg_city");
        Survivor(2, "苏晴", "Su Qing", "npc_suqing", "bg_school");
        Survivor(3, "老赵", "Old Zhao", "npc_laozhao", "bg_warehouse");
        Item(101, "罐头", "Canned food", "web_canned_food", "icon_canned_food");
        Item(102, "瓶装水", "Bottled water", "", "icon_water");
        Item(103, "绷带", "Bandage", "web_bandage", "icon_bandage");
        Item(104, "菜刀", "Kitchen knife", "", "icon_knife");
        Item(105, "电池", "Battery", "web_battery", "icon_battery");
    }

    void Survivor(int id, string zh, string en, string pic, string bg)
    {
        var key = "PlayerSelect_Name_" + id;
        _language[key] = (zh, en);
        _Config_PlayerSelect_Dict[id] = new() { ID = id, Name = key, Name_Local = en, NpcPic = pic, BgPic = bg };
    }

    void Item(int id, string zh, string en, string web, string icon)
    {
        var key = "Item_Name_" + id;
        _language[key] = (zh, en);
        _Config_Item_Dict[id] = new() { ID = id, ItemName = key, ItemName_Local = en, WebIcon = web, Icon = icon };
    }

    /// <summary>A key's text in a language, or null when the table has none (zh_TW has no column here).</summary>
    internal string Text(string key, LanguageType language) =>
        key != null && _language.TryGetValue(key, out var text)
            ? language switch { LanguageType.zh_CN => text.Zh, LanguageType.English => text.En, _ => null }
            : null;

    /// <summary>One of the game's own words, in the language it is shown in.</summary>
    internal static string Say(string en, string zh) =>
        GameSingleton.Existing<ConfigManager>()?.CurLanguage is LanguageType.zh_CN or LanguageType.zh_TW ? zh : en;

    /// <summary>A key's text in the shown language, falling back to English.</summary>
    internal string Shown(string key) => Text(key, CurLanguage) ?? Text(key, LanguageType.English) ?? key;
}
