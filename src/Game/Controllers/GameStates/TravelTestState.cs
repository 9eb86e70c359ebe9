/*
 * Integration test that travels home, places entities listed in the travel_test_entities resource,
 * travels away and back, and then checks that the same entities survived. It is a small step
 * machine: UpdateState acts on currentStep, and each travel step advances the step before
 * travelling, so the LOADING_END event the travel raises calls UpdateState again for the next
 * step. Entity placement is the exception: its coroutine moves the step on and calls UpdateState
 * itself, because placement raises no loading event. FinishTest removes the LOADING_END handler
 * registered at Start.
 */
using System;
using System.Collections;
using Boomlagoon.JSON;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Test.Integration;
using UnityEngine;

namespace Princess.Game.Controllers.GameStates
{
    public class TravelTestState : TestState
    {
        public TravelTestState()
        {
        }

        /// <summary>
        /// verifyEntities requires the current location's Name to equal this uid after returning.
        /// </summary>
        public string homeUid = "loc_travel_test";
        public string locationUid = "loc_bnb";
        
        /// <summary>
        /// Starts at Start, the first enum member and so the default value 0.
        /// </summary>
        private TestStep currentStep;
        /// <summary>
        /// Stays -1 until the Start step registers the handler; FinishTest passes it to
        /// RemoveEventHandler.
        /// </summary>
        private int onLoadHandler = -1;

        public override void StartTest()
        {
            UpdateState();
        }

        public override void FinishTest()
        {
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOADING_END, onLoadHandler);
        }

        private enum TestStep
        {
            Start,
            TravelHome,
            PlaceEntities,
            TravelLocation,
            TravelBackHome,
            VerifyEntities,
        }

        private void OnLoadingEnd(object[] args)
        {
            UpdateState();
        }

        /// <summary>
        /// Sequence driven here: Start → (load) PlaceEntities → (coroutine) TravelLocation → (load)
        /// TravelBackHome → (load) VerifyEntities.
        /// </summary>
        private void UpdateState()
        {
            switch (currentStep)
            {
                case TestStep.Start:
                    // Advanced before Travel so the LOADING_END raised by arriving home runs the
                    // PlaceEntities case.
                    currentStep = TestStep.PlaceEntities;
                    
                    onLoadHandler = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOADING_END, OnLoadingEnd);
                    Service.Get<GamePlayer>().Travel(homeUid);
                    break;

                // This case does not change currentStep; LoadAllEntities sets TravelLocation when
                // every entity is created.
                case TestStep.PlaceEntities:
                    placeEntities();
                    break;

                case TestStep.TravelLocation:
                    currentStep = TestStep.TravelBackHome;
                    
                    Service.Get<GamePlayer>().Travel(locationUid);
                    break;

                case TestStep.TravelBackHome:
                    currentStep = TestStep.VerifyEntities;

                    Service.Get<GamePlayer>().Travel(homeUid);
                    break;

                case TestStep.VerifyEntities:
                    verifyEntities();
                    break;
            }
        }
        
        private void placeEntities()
        {
            Service.Get<GameEvents>().StartCoroutine(LoadAllEntities());
        }

        private void verifyEntities()
        {
            Location loc = Service.Get<GameWorld>().CurrentLocation;

            Assert.NotNull(loc, "Current location should be {0} but is null", homeUid);
            Assert.True(loc.Name == homeUid,
                "Current location should be {0} but is {1} instead", homeUid, loc.Name);

            JSONObject jsonData = Utils.Json.JsonUtils.LoadResourceFile("travel_test_entities");
            JSONArray entities = (JSONArray) jsonData["entities"];

            foreach (JSONValue entityValue in entities)
            {
                JSONObject entityJson = (JSONObject) entityValue;
                string uid = (string) entityJson["uid"];

                EntityItem item = Service.Get<Data.GameData>().GetItemAs<EntityItem>(uid);
                Assert.NotNull(item, "Unable to load entity item data for uid: {0}", uid);

                if (item.HasTag("@UNUSED"))
                    continue;

                System.Collections.Generic.HashSet<int> loadedEntities = loc.GetEntities(uid);
                Assert.NotNull(loadedEntities, "Location does not have any entities of {0}", uid);
                // Exactly one instance per uid is required, so duplicate instances left behind by
                // a repeated placement fail here.
                Assert.True(loadedEntities.Count == 1, "Location has {1} of entity {0}", uid, loadedEntities.Count);

                // The set holds one id at this point, so the loop only takes that id and breaks
                // after checking it.
                foreach (int id in loadedEntities)
                {
                    Entity entity = loc.GetEntity(id);
                    Assert.NotNull(entity, "Entity {0} is null", uid);

                    verifyEntity(entity, entityJson);
                    break;
                }
            }
            
            TestsDone = true;
        }

        private void verifyEntity(Entity entity, JSONObject entityJson)
        {
            string uid = (string) entityJson["uid"];
            Vector2 tile = (Vector2) entityJson["tile"];
            float rotation = (float) entityJson["rotation"];

            Assert.True(entity.Tile == tile, "Entity [{0}] tile: {1} is not {2}", uid, entity.Tile, tile);
            // Rotation is compared with exact float equality, so any drift from the stored value
            // fails the check.
            Assert.True(entity.RotationY == rotation, "Entity [{0}] rotation: {1} is not {2}",
                uid, entity.RotationY, rotation);
        }
        
        /// <summary>
        /// Creates each listed entity in the current location at its stored tile and rotation, one
        /// at a time, waiting for the creation callback before moving to the next.
        /// </summary>
        private IEnumerator LoadAllEntities()
        {
            JSONObject list = Utils.Json.JsonUtils.LoadResourceFile("travel_test_entities");
            JSONArray entities = (JSONArray)list["entities"];

            foreach (JSONValue entityValue in entities)
            {
                JSONObject entityJson = (JSONObject)entityValue;
                string uid = (string)entityJson["uid"];
				
                EntityItem item = Service.Get<Data.GameData>().GetItemAs<EntityItem>(uid);
                Assert.NotNull(item, "Unable to load entity item data for uid: {0}", uid);

                if (item.HasTag("@UNUSED"))
                    continue;

                Location loc = Service.Get<GameWorld>().CurrentLocation;
                
                bool loaded = false;
                Entity entity = null;

                float startLoad = Time.realtimeSinceStartup;

                Vector2 tile = (Vector2) entityJson["tile"];
                float rotation = (float) entityJson["rotation"];
                
                // The callback sets loaded and entity, which the loop below polls once per frame.
                loc.CreateEntity(Service.Get<Location>().GetServerEntityIdForNewEntity(), item.Uid, tile, rotation,
                    (Entity ent) =>
                    {
                        loaded = true;
                        entity = ent;
                    },
                    CreateEntityFlags.Default);
                
                // The timeout is measured in real time: with startLoad 10.0 and the callback still
                // pending at 12.1, the elapsed 2.1 exceeds 2 and the assertion reports a timeout.
                while (!loaded)
                {
                    const float MaxTimeToLoad = 2f;
                
                    Assert.False((Time.realtimeSinceStartup - startLoad) > MaxTimeToLoad, 
                        "Loading entity: {0} timedout after 2 seconds", item.Uid);
                
                    yield return (new WaitForEndOfFrame());
                }
                
                Assert.NotNull(entity, "Unable to create entity {0}", item.Uid);
            }

            yield return new WaitForSeconds(2f);

            // Placement raises no LOADING_END, so the step is advanced here and UpdateState is
            // called directly to start the next travel.
            currentStep = TestStep.TravelLocation;
            UpdateState();
        }
    }
}
