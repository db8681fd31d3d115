/*
 * Stand-in for Valheim's ZNetScene and its game data: the scene's start makes the vanilla prefabs
 * that the mod uses available ("Karve", "wood_floor", the "Hammer" piece table and the workbench)
 * and raises Jotunn's OnVanillaPrefabsAvailable. The prefabs stay under an inactive root, so none
 * of their Awake methods run.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// The prefab list is built by the field initializer when the component is added, and Awake then
/// publishes the instance and raises the Jotunn event, so handlers can already look prefabs up
/// through instance.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>The prefabs placeable by name; a host may change the list before the scene starts.</summary>
    public List<GameObject> m_prefabs = VanillaPrefabs();

    private void Awake()
    {
        instance = this;
        PrefabManager.VanillaPrefabsAvailable();
    }

    /// <summary>
    /// This stub searches the live list by name on every call, so a prefab added to m_prefabs later
    /// is found; Valheim instead looks prefabs up by name hash in a dictionary filled in Awake.
    /// </summary>
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    private static GameObject Child(Transform parent, string name, Vector3 position = default)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = position;
        return child;
    }

    private static List<GameObject> VanillaPrefabs()
    {
        var root = new GameObject("Vanilla prefabs");
        root.SetActive(false);

        var workbench = Child(root.transform, "piece_workbench");
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        var hammer = Child(root.transform, "Hammer");
        hammer.AddComponent<PieceTable>();

        var floor = Child(root.transform, "wood_floor");
        var timber = Child(floor.transform, "new");
        timber.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece"))
        {
            name = "wood", mainTexture = new Texture { name = "wood_d" }
        };
        floor.AddComponent<WearNTear>().m_new = timber;

        var karve = Child(root.transform, "Karve");
        karve.layer = 28;
        karve.AddComponent<Rigidbody>();
        karve.AddComponent<ZNetView>();
        karve.AddComponent<WearNTear>();
        var piece = karve.AddComponent<Piece>();
        piece.m_name = "$ship_karve";
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_craftingStation = workbench.GetComponent<CraftingStation>();
        piece.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = "FineWood", m_amount = 30 },
            new Piece.Requirement { m_resItem = "BronzeNails", m_amount = 80 },
            new Piece.Requirement { m_resItem = "DeerHide", m_amount = 10 },
            new Piece.Requirement { m_resItem = "Resin", m_amount = 20 }
        };
        var ship = karve.AddComponent<Ship>();
        var hull = Child(karve.transform, "ship");
        ship.m_mastObject = Child(hull.transform, "mast", new Vector3(0f, 1.2f, 0.4f));
        Child(hull.transform, "ropes", new Vector3(0f, 1.2f, 0f));
        ship.m_sailObject = Child(ship.m_mastObject.transform, "sail", new Vector3(0f, 2f, 0f));
        ship.m_rudderObject = Child(hull.transform, "rudder", new Vector3(0f, 0.2f, -3.3f));
        ship.m_floatCollider = Child(karve.transform, "FloatCollider", new Vector3(0f, 0.3f, 0f)).AddComponent<BoxCollider>();
        ship.m_floatCollider.size = new Vector3(1.8f, 0.6f, 6.6f);
        ship.m_shipControlls = Child(karve.transform, "controls", new Vector3(0f, 0.8f, -2.8f)).AddComponent<ShipControlls>();
        ship.m_shipControlls.m_ship = ship;

        var effects = Child(karve.transform, "effects").AddComponent<ShipEffects>();
        effects.m_sailSound = Child(effects.transform, "sail_sound").AddComponent<AudioSource>();
        effects.m_sailSound.outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
        effects.m_speedWakeRoot = Child(effects.transform, "speed_wake");
        Child(effects.m_speedWakeRoot.transform, "aft_particles", new Vector3(0f, 0f, -3.4f)).AddComponent<ParticleSystem>();
        var bowMain = Child(effects.m_speedWakeRoot.transform, "bow_particles", new Vector3(0f, 0f, 3.2f))
            .AddComponent<ParticleSystem>().main;
        bowMain.startSize3D = true;

        return new List<GameObject> { workbench, hammer, floor, karve };
    }
}
