/*
 * Progress of an entity through a timed sequence of states: the current state, when it ends, and
 * the current step index and step count. FromJson reads all four integer keys and leaves the
 * defaults on a null object; ToJson always throws.
 */
using System;
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Utils.Json;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
    public class ServerSequenceState : IJsonSerializable
    {
        public ServerSequenceState()
        {
        }
        public int CurrentState{ get; set;}
        public long CurrentStateEndTime{ get; set;}
        public int CurrentSequenceStepIndex{ get; set;}
        public int CurrentSequenceStepCount{ get; set;}

        public void FromJson(JSONObject json)
        {
            if (json == null)
            {
                return;
            }

            CurrentState = (int)json["currentState"];
            CurrentStateEndTime = (long)json["currentStateEndTime"];
            CurrentSequenceStepIndex = (int)json["currentSequenceStepIndex"];
            CurrentSequenceStepCount = (int)json["currentSequenceStepCount"];
        }

        public JSONObject ToJson()
        {
            throw new System.NotImplementedException();
        }
    }
}
