/*
 * Serves as the base for every typed server command, pairing a request with the response object
 * that will be filled. It assigns a request id and token at construction and serializes itself as
 * one entry of a batch. When the server or a simulator finishes, OnComplete first runs the
 * registered callbacks with the response and then calls OnSuccess or OnFailure, which subclasses
 * implement. Subclasses used under simulation override SimulateResponse, whose default throws.
 */
using UnityEngine;

using Princess.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Utils.Diagnostics;
using System;
using Boomlagoon.JSON;
using System.Collections.Generic;

namespace Princess.Game.Server.Veltanor.TransferObjects.Request
{
    public abstract class AbstractCommand<TRequest, TResponse> : AbstractRequest, ICommand where TRequest : AbstractRequest where TResponse : CommandResponse
    {
        public uint Id{ get; private set; }
        public uint Tries{ get; set; }
        public string Token{ get; protected set; }
        public ulong Time{ get; private set; }
        public string Action{ get; private set; }
        public string Description{ get{ return Action; } }

        public virtual CommandSimulationType SimulationType{ get { return CommandSimulationType.Normal; } }

        public TRequest Request{ get; protected set; }
        public TResponse CmdResponse{ get; protected set; }
        /// <summary>
        /// The setter casts with as, so assigning a response of another type leaves CmdResponse
        /// null.
        /// </summary>
        public CommandResponse Response{ get{ return CmdResponse; } set{ CmdResponse = value as TResponse; } }
        public object Context{ get; set; }

        public AbstractCommand(string action, TRequest request, TResponse response)
        {
            Id = RequestId.Get();
            // Reads ServerTime from the IServerAPI registered with Service, so that service must
            // be in place before any command is built.
            Token = RequestToken.Get(Service.Get<IServerAPI>().ServerTime, Id);
            Tries = 1;
            Action = action;
            Request = request;
            Response = response;
            onCompleteCallbacks = new List<OnCompleteCallback>();
            // Time stays zero, and is sent as zero, unless SetTime is called before serialization.
            Time = 0;
        }

        List<OnCompleteCallback> onCompleteCallbacks;
        public delegate void OnCompleteCallback(TResponse response);
        public void AddCompleteCallback( OnCompleteCallback onCompleteCallback)
        {
            onCompleteCallbacks.Add(onCompleteCallback);
        }

        public void RemoveAllCallbacks()
        {
            onCompleteCallbacks.Clear();
        }

        public void ParseResponse(JSONObject json)
        {
            Response.FromJson(json);
        }

        public virtual OnCompleteAction OnComplete(bool success)
        {
            // Callbacks receive CmdResponse on both success and failure, before OnSuccess or
            // OnFailure runs; null entries are skipped.
            for (int i = 0; i < onCompleteCallbacks.Count; ++i)
            {
                var callback = onCompleteCallbacks[i];
                if (callback != null)
                {
                    callback(CmdResponse);
                }
            }

            if (success)
            {
                OnSuccess();
                return OnCompleteAction.Ok;
            }

            // The failure path reads Response.Status, so a response must be set by this point.
            return OnFailure(Response.Status);
        }

        public abstract void OnSuccess();
        public abstract OnCompleteAction OnFailure(uint status);

        public ICommand SetTime(ulong time)
        {
            Time = time;
            return this;
        }

        public override JSONObject ToJson()
        {
            JSONObject json = new JSONObject();
            json["action"] = Action;
            json["args"] = Request.ToJson();
            json["requestId"] = Id;
            json["time"] = Time;

            // The token key is left out entirely when Token is null.
            if (Token != null)
                json["token"] = Token;

            return json;
        }

        public virtual CommandResponse SimulateResponse()
        {
            throw new NotImplementedException(string.Format("Server API - Please implement simulation for the following command: {0}", Action));
        }

        public virtual void DeferredSimulateResponse(Action<CommandResponse> callback)
        {
        }

        /// <summary>
        /// Returns the concrete runtime type, which ServerAPITesting uses as its lookup key.
        /// </summary>
        public Type GetCommandType()
        {
            return GetType();
        }
    }
}
