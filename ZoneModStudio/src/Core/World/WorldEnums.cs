using System;

namespace ZoneModStudio.Core.World
{
    /// <summary>
    /// The enum names and their values the studio writes, one list per enum. A value of a listed enum
    /// that is not in its list, or a value of an enum that is not listed, is a problem.
    /// </summary>
    public static class WorldEnums
    {
        /// <summary>
        /// Enum names match case-sensitively here, while values match ignoring case below, so
        /// "ERank::veteran" passes but "erank::Veteran" is an unknown enum.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string[]> Known =
            new System.Collections.Generic.Dictionary<string, string[]>(System.StringComparer.Ordinal)
        {
            { "ESpawnType", new[]{ "WeatherSelection", "FogVolume", "PsyAnomaly", "Radiation", "ContextualAction",
                "LairSpawner", "Trigger", "DestructibleObject", "ItemContainer" } },
            { "ETriggerShape", new[]{ "Box", "Cylinder", "Sphere", "Freeform" } },
            { "EQuestNodeType", new[]{ "OnTickEvent", "Container", "Technical", "End", "ChangeRelationships",
                "Trigger", "ToggleLairActivity", "AddTechnicianSkillOrUpgrade" } },
            { "EQuestEventType", new[]{ "OnTick", "OnTriggerEnter" } },
            { "EQuestConditionType", new[]{ "FastTravelMoney" } },
            { "EConditionComparance", new[]{ "GreaterOrEqual" } },
            { "EDialogAction", new[]{ "FastTravel" } },
            { "EUpgradeVerticalPosition", new[]{ "Top", "Down", "None" } },
            { "EConnectionLineState", new[]{ "None", "Down", "Top", "Middle" } },
            { "ELairType", new[]{ "ALifeLair", "RestingLair" } },
            { "ELairPreferredSpawnType", new[]{ "CoreVolume" } },
            { "ERank", new[]{ "Newbie", "Experienced", "Veteran", "Master" } },
            { "ERadiationPreset", new[]{ "None", "Light", "Medium", "Strong", "Deadly", "RadBlock",
                "Custom", "Topaz" } },
            { "ERequiredSquadMembers", new[]{ "AnyMember" } },
            { "ETriggerReact", new[]{ "ReactOnAlive" } },
            { "EDamageType", new[]{ "Strike", "Physics", "Burn", "Shock", "ChemicalBurn", "Radiation",
                "PSY", "Fall", "SteamBurn", "Emission", "Darkness", "Quicksilver", "GameplayGas",
                "Bleeding", "Hunger" } },
            { "EDestructionActionType", new[]{ "NoActionSelected" } },
            { "EAmmoType", new[]{ "Default", "ArmorPiercing", "Supersonic", "Expanding", "Incendiary" } }
        };

        // "Enum::Value" checked against the lists above: null when it is fine or no enum value at all
        // (no "::", a quote or a path), else the problem
        public static string Problem(string value)
        {
            // "<= 0" also rejects a "::" at position 0, so "::Box" is not treated as an enum
            // value. A quote or a slash marks a string or a path, which may contain "::" without
            // being an enum.
            if (value == null || value.IndexOf("::", System.StringComparison.Ordinal) <= 0
                || value.IndexOf('\'') >= 0 || value.IndexOf('/') >= 0) return null;
            // The split is at the first "::": "ETriggerShape::Box::X" gives the value "Box::X",
            // which no list holds.
            int at = value.IndexOf("::", System.StringComparison.Ordinal);
            string name = value.Substring(0, at), val = value.Substring(at + 2);
            string[] vals;
            if (!Known.TryGetValue(name, out vals)) return "unknown enum " + name;
            foreach (string v in vals) if (string.Equals(v, val, StringComparison.OrdinalIgnoreCase)) return null;
            return "unknown value " + value;
        }
    }
}
