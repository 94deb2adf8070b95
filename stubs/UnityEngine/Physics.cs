// Stand-in for UnityEngine's layers and physics queries, written from the plug-in's calls: an overlap query over
// live colliders by distance and layer; nothing moves by itself.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            names[9] = "character"; names[10] = "piece"; names[11] = "terrain"; names[12] = "item"; names[13] = "static_solid";
        }

        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static int NameToLayer(string name) => System.Array.IndexOf(names, name);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }

    public class Rigidbody : Component { }

    public static class Physics
    {
        public const int AllLayers = -1;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // Only the distance to the collider's transform position is tested, so collider
                // size, such as a SphereCollider's radius, is ignored. Unity tests against the
                // collider's shape.
                if (Vector3.Distance(c.transform.position, position) <= radius) found.Add(c);
            }
            return found.ToArray();
        }
    }
}
