/*
 * Small working replacement for the Jotunn modding library, with only the members the mod calls:
 * prefab cloning and the vanilla-prefabs event, piece registration in a piece table, translations
 * fed to the game's Localization, a stand-in icon renderer, and the stable string hash.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforce;
        public VersionStrictness EnforceSameVersion { get; } = strictness;
    }
}

namespace Jotunn.Extensions
{
    public static class StringExtensions
    {
        /// <summary>A hash that is the same in every process (FNV-1a over the UTF-16 code units).</summary>
        public static int GetStableHashCode(this string text)
        {
            unchecked
            {
                var hash = 2166136261u;
                foreach (var character in text) hash = (hash ^ character) * 16777619u;
                return (int)hash;
            }
        }
    }
}

namespace Jotunn.Configs
{
    public sealed class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public Sprite Icon { get; set; }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        /// <summary>Applies the config to the prefab's Piece, adding one if it has none.</summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = piecePrefab;
            PieceTable = config.PieceTable;
            Piece = piecePrefab.GetComponent<Piece>() ?? piecePrefab.AddComponent<Piece>();
            Piece.m_name = config.Name;
            Piece.m_description = config.Description;
            Piece.m_icon = config.Icon;
            if (Enum.TryParse(config.Category, out Piece.PieceCategory category)) Piece.m_category = category;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }

    public sealed class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            foreach (var (key, text) in translations) Localization.instance.AddWord(language, key, text);
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        private readonly Dictionary<string, GameObject> clones = new();
        private GameObject container;

        public static PrefabManager Instance { get; } = new();

        /// <summary>Raised once the game's scene has made the vanilla prefabs available.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) =>
            clones.TryGetValue(name, out var clone) && clone ? clone : ZNetScene.instance?.GetPrefab(name);

        /// <summary>The clone stays under an inactive container, so none of its Awake methods run.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!container)
            {
                container = new GameObject("Jotunn prefabs");
                container.SetActive(false);
            }
            var clone = UnityEngine.Object.Instantiate(baseObject, container.transform);
            clone.name = name;
            return clones[name] = clone;
        }
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new();

        /// <summary>Adds the piece to its table and makes it placeable by name; false when it cannot.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            var scene = ZNetScene.instance;
            var table = scene ? scene.GetPrefab(customPiece.PieceTable)?.GetComponent<PieceTable>() : null;
            if (!table || !customPiece.Piece || scene.GetPrefab(customPiece.PiecePrefab.name))
            {
                return false;
            }
            table.m_pieces.Add(customPiece.PiecePrefab);
            scene.m_prefabs.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    /// <summary>Stand-in for the icon renderer: there is no renderer, so the icon is a blank sprite.</summary>
    public sealed class RenderManager
    {
        public static RenderManager Instance { get; } = new();

        public Sprite Render(GameObject target) => new() { name = target.name };
    }

    public sealed class LocalizationManager
    {
        private readonly CustomLocalization localization = new();

        public static LocalizationManager Instance { get; } = new();

        public CustomLocalization GetLocalization() => localization;
    }
}
