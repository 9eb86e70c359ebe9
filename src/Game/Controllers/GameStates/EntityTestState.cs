/*
 * Integration test state that loads the configured location, then creates each EntityItem not
 * tagged "@UNUSED", one at a time, and checks it. All of this runs in a coroutine started on the
 * GameEvents service. Each creation is awaited frame by frame with a two-second real-time limit.
 * The entity is then checked for a @STATIC tag conflict and for textures on every renderer in its
 * hierarchy, and destroyed a frame later. TestsDone is set two seconds after the last entity.
 */
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Utils;
using Princess.Utils.Test.Integration;
using System.Collections;
using UnityEngine;

namespace Princess.Game.Controllers.GameStates
{
    /**
     * For each entity in location "bnb" place it one by one on the Location
     */
    public class EntityTestState : TestState
    {
        /// <summary>
        /// Uid of the location that is made current before any entity is created.
        /// </summary>
        public string locationUid = "loc_bnb";

        public EntityTestState()
        {
        }

        public override void StartTest()
        {
            Service.Get<GameEvents>().StartCoroutine(LoadAllEntities());
        }

        private IEnumerator LoadAllEntities()
        {
            yield return Service.Get<GameEvents>().StartCoroutine(Service.Get<GameWorld>().SetCurrentLocation(locationUid));

            foreach (var item in Service.Get<GameData>().GetItemsByType<EntityItem>())
            {
                if (item.HasTag("@UNUSED"))
                {
                    continue;
                }

                var loc = Service.Get<GameWorld>().CurrentLocation;
                bool loaded = false;
                Entity entity = null;
                var startLoad = Time.realtimeSinceStartup;
                // Every entity is placed at (5, 5) in the current location; loaded stays false
                // until the callback records the created entity.
                loc.CreateEntity(Service.Get<Location>().GetServerEntityIdForNewEntity(), item.Uid, new Vector2(5.0f, 5.0f), 0f,
                    (ent) =>
                    {
                        loaded = true;
                        entity = ent;
                    }, CreateEntityFlags.Default);

                // realtimeSinceStartup ignores time scale, so the two-second limit holds even when
                // game time is paused; the assert fails on the first frame past that limit.
                while (!loaded)
                {
                    Assert.False(Time.realtimeSinceStartup - startLoad > 2.0f, "Loading entity: {0} timedout after 2 seconds", item.Uid);

                    yield return new WaitForEndOfFrame();
                }

                Assert.NotNull(entity, "Unable to create entity {0}", item.Uid);

                testStaticTag(entity, item);
                inspectEntity(entity, item);

                // Waiting for the end of a frame before Destroy lets the entity exist through at
                // least one rendered frame after the checks.
                yield return new WaitForEndOfFrame();
                entity.Destroy(false);

            }

            yield return new WaitForSeconds(2.0f);

            TestsDone = true;
        }

        private void testStaticTag(Entity entity, EntityItem item)
        {
            // Fails only when the entity has both the @STATIC tag and an EntityPlacementModule;
            // either one alone passes.
            Assert.False(entity.HasTag("@STATIC") && entity.HasModule<EntityPlacementModule>(), "Entity {0} marked as @STATIC but has an EntityPlacementModule", item.Uid);
        }

        private void testSequenceStepTagsMatch(Entity entity, EntityItem item, string tag)
        {
            if (entity.HasTag(tag))
            {
                Assert.True(entity.HasSequence, "Entity {0} marked as {1} but does not have a sequence step", item.Uid, tag);
                Assert.True(entity.CurrentSequenceStep.HasTag(tag), "Entity {0} marked as {1} but does not have a sequence step marked as {1}", item.Uid, tag);
            }
        }

        /// <summary>
        /// Breadth-first walk over the root GameObject and all its descendants; a null entry,
        /// including a null root, is skipped without descending into it.
        /// </summary>
        private void inspectEntity(Entity entity, EntityItem item)
        {
            var rootGO = entity.UnityObject.RootObject;
            var queue = new System.Collections.Generic.Queue<GameObject>();
            queue.Enqueue(rootGO);

            while (queue.Count > 0)
            {
                var go = queue.Dequeue();
                if (go == null)
                {
                    continue;
                }

                inspectGameObject(entity, item, go);

                //add children
                for (int childIndex = 0; childIndex < go.transform.childCount; childIndex++)
                {
                    queue.Enqueue(go.transform.GetChild(childIndex).gameObject);
                }
            }

        }

        private void inspectGameObject(Entity entity, EntityItem item, GameObject go)
        {
            // Only objects with a Renderer and a shared material are checked, so objects without
            // renderers pass; the assert requires the material's main texture to be set.
            if (go.GetComponent<Renderer>() != null && go.GetComponent<Renderer>().sharedMaterial != null)
            {
                var mat = go.GetComponent<Renderer>().sharedMaterial;
                Assert.NotNull(mat.mainTexture, "Entity {0} material {1} on gameobject {2} is missing it's main texture", item.Uid, mat.name, go.name);
            }
        }
    }

}
