// Stand-in for the game's named physics layers (RoR2.LayerIndex): each layer's number and mask,
// looked up by name in the engine's layer table, and the common masks built from them.
using UnityEngine;

namespace RoR2
{
    public partial struct LayerIndex
    {
        public readonly int intVal;
        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;

        private LayerIndex(string layerName) { intVal = LayerMask.NameToLayer(layerName); }

        public static readonly LayerIndex defaultLayer = new LayerIndex("Default");
        public static readonly LayerIndex pickups = new LayerIndex("Pickups");
        public static readonly LayerIndex ragdoll = new LayerIndex("Ragdoll");
        public static readonly LayerIndex world = new LayerIndex("World");
        public static readonly LayerIndex entityPrecise = new LayerIndex("EntityPrecise");
        public static readonly LayerIndex interactable = new LayerIndex("Interactable");

        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
            public static readonly LayerMask interactable = LayerIndex.interactable.mask | pickups.mask;
        }
    }
}
