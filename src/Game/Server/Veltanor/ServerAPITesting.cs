/*
 * Acts as a test double for the server API and runs every command at once, whether it arrives
 * through Async, Enqueue or Sync. A test can register a canned CommandResponse for each concrete
 * command type. HandleCommand hands that response to the command and completes the command as a
 * success; if no response is registered, it falls back to the command's own SimulateResponse and
 * the inherited simulation path. ServerTime reports whatever SetServerTime last stored, and zero
 * before that.
 */
using System;
using System.Collections.Generic;

using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Veltanor
{
    /// <summary>
    /// For testing purposes only.
    /// </summary>
    public class ServerAPITesting : ServerAPISimulation
    {
        //Each type of command will return one of the current registered responses
        //Including the tansfer objects allows us to make changes to the inner properties and send back actual responses
        Dictionary<Type, CommandResponse> responses = new Dictionary<Type, CommandResponse>();

        public override void Async(ICommand command)
        {
            HandleCommand(command);
        }

        public override void Enqueue(ICommand command)
        {
            HandleCommand(command);
        }

        public override void Sync(ICommand command)
        {
            HandleCommand(command);
        }

        public override string ServerURLMessage
        {
            get
            {
                return "Testing Api";
            }
        }

        public override string Version
        {
            get
            {
                // With a protocolVersion of 3 this yields "[s:test p:3]".
                return string.Format("[s:test p:{0}]", protocolVersion);
            }
        }

        public void SetResponse<TCommand>(CommandResponse response)
        {
            // Removing first lets a second registration for the same type replace the old one
            // instead of throwing on a duplicate dictionary key.
            ClearResponse<TCommand>();
            responses.Add(typeof(TCommand), response);
        }

        public void ClearResponse<TCommand>()
        {
            responses.Remove(typeof(TCommand));
        }

        public void ClearAllResponses()
        {
            responses.Clear();
        }

        protected void HandleCommand(ICommand command)
        {
            // The key is the command's runtime type, so a response registered for a base class
            // never matches a derived command.
            Type commandType = command.GetCommandType();
            CommandResponse response = null;
            if (responses.TryGetValue(commandType, out response) && response != null)
            {
                command.Response = response;
                HandleMessages(response.Messages);

                // OnComplete is always told the call succeeded, even when the canned response
                // carries a failure Status; a Desync result is reported with that Status.
                OnCompleteAction onCompleteAction = command.OnComplete(true);
                if (onCompleteAction == OnCompleteAction.Desync)
                {
                    HandleDesync(DesyncType.CriticalCommandFail, response.Status, string.Empty);
                }
            }
            else
            {
                // Commands that do not override SimulateResponse throw NotImplementedException
                // here.
                response = command.SimulateResponse();
                SimulateCall(command, response);
            }
        }

        ulong testTime;
        public void SetServerTime(ulong seconds)
        {
            testTime = seconds;
        }

        public override ulong ServerTime
        {
            get { return testTime; }
        }
    }
}
