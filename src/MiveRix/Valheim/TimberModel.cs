/*
 * Builds one textured cube without a collider to serve as a decorative timber, placed and scaled
 * in its parent's local space.
 */
using UnityEngine;

namespace MiveRix.Valheim;

internal static class TimberModel
{
    internal static GameObject AddTimber(
        Transform parent, string name, Vector3 position, Vector3 size,
        Material material, int layer)
    {
        var timber = GameObject.CreatePrimitive(PrimitiveType.Cube);
        timber.name = name;
        timber.layer = layer;
        timber.transform.SetParent(parent, false);
        timber.transform.localPosition = position;
        timber.transform.localScale = size;
        timber.GetComponent<MeshRenderer>().sharedMaterial = material;
        // The collider is removed at once rather than at the end of the frame, so the timbers add
        // no collision to the ship.
        Object.DestroyImmediate(timber.GetComponent<Collider>());
        return timber;
    }
}
