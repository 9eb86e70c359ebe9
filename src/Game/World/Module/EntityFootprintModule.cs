/*
 * Puts a thin box collider the size of the entity's footprint on a child object named
 * FootprintCollider, on the footprint collision layer. Attach reuses an existing child with that
 * name or builds a new one, and Detach destroys the held child. A visibility change re-parents the
 * child to the owner's current Transform. Callers can toggle the collider, rebuild it, or switch
 * between a normal and a taller box.
 */
using UnityEngine;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Asset;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.World;

namespace Princess.Game.World.Module
{
    //-----------------------------------------
    // EntityFootprintModule
    //-----------------------------------------
    public class EntityFootprintModule : Module<Entity>
    {

        public GameObject FootprintCollider;
        public BoxCollider box;

        //-----------------------------------
        public EntityFootprintModule() { }
        public override void Attach() {
            createFootprintCollider();
            this.Owner.OnVisibilityChanged += Owner_OnVisibilityChanged;

        }

        public override void Detach() {
            this.Owner.OnVisibilityChanged -= Owner_OnVisibilityChanged;

            if(FootprintCollider != null) {
                UnityUtils.DestroyGameObject(FootprintCollider);
            }
        }

        private void createFootprintCollider() {
            // Looks up a child by name so a collider already on the transform is reused rather
            // than duplicated.
            var existingCollider = this.Owner.Transform.FindChild("FootprintCollider");

            if(existingCollider == null) {
                FootprintCollider = new GameObject();
                FootprintCollider.name = "FootprintCollider";
                FootprintCollider.layer = Constants.Layer.FOOTPRINT_COLLISION_LAYER;
                FootprintCollider.transform.SetParent(this.Owner.Transform, false); //sets this game object to be a child of the parent and set its transformation be same ad parents transformation
                // Centred on the footprint center rather than the owner's pivot.
                FootprintCollider.transform.localPosition = this.Owner.FootprintCenter; // puts it in right spot for asymmetrical plants

                // put a collider on the object so we can touch it
                box = FootprintCollider.AddComponent<BoxCollider>();
                // Tiles are 10 world units, so a 3 by 2 footprint gives a 30 by 0.1 by 20 box.
                box.size = new Vector3(Owner.Footprint.x * 10f, .1f, Owner.Footprint.y * 10f);

            }
            else {
                FootprintCollider = existingCollider.gameObject;
            }
        }


        void Owner_OnVisibilityChanged(bool visible) {

            if(FootprintCollider != null) {
                // Passing false keeps the child's local position, so it stays at the footprint
                // center under the owner's current Transform.
                FootprintCollider.transform.SetParent(this.Owner.Transform, false);
            }
        }

        public void CreateNewFootprintCollider() {
            createFootprintCollider();
        }

        /// <summary>
        /// Reads and sets the collider object's own active flag; EntityChunkModule sets it on while
        /// the chunk is locked.
        /// </summary>
        public bool ColliderEnabled {
            get {
                return FootprintCollider.activeSelf;
            }
            set {
                FootprintCollider.SetActive(value);
            }
        }

        /// <summary>
        /// Doubles only the height to 0.2; width and depth still follow the footprint.
        /// </summary>
        public void SetColliderTall() {
            box.size = new Vector3(Owner.Footprint.x * 10f, .2f, Owner.Footprint.y * 10f);
        }

        public void SetColliderNormal() {
            box.size = new Vector3(Owner.Footprint.x * 10f, .1f, Owner.Footprint.y * 10f);
        }
    }
}
