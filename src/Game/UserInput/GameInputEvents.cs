using UnityEngine;
using UnityEngine.EventSystems;
using Princess.Utils;

namespace Princess.Game.UserInput
{
    /// <summary>
    /// Adapters for Unity's ExecuteEvents system for five custom game input events: pointer down,
    /// pointer up, hold, drag and zoom. Each EventFunction property hands out an overloaded Execute
    /// method. That method casts the BaseEventData with ValidateEventData, calls the handler, and
    /// stores the returned EatResponse in a static result property. A dispatcher passes the
    /// property to ExecuteEvents and reads the matching result afterwards. The results are shared
    /// static state, hold only the last handler's answer and persist until the next call, so they
    /// must be read right after dispatch.
    /// </summary>
    public static class GameInputEvents
    {
        //Pointer Down Events
        public static EatResponse OnGamePointerDownResult
        {
            get;
            private set;
        }

        private static void Execute(IGamePointerDownHandler handler, BaseEventData eventData)
        {
            // ValidateEventData throws if the event data is not a GamePointerDownEventData, so the
            // wrong data type fails here rather than inside the handler.
            OnGamePointerDownResult = handler.OnGamePointerDown(ExecuteEvents.ValidateEventData<GamePointerDownEventData>(eventData));
        }

        /// <summary>
        /// The method group is resolved by the delegate's handler type, so each property picks the
        /// Execute overload for its own interface.
        /// </summary>
        public static ExecuteEvents.EventFunction<IGamePointerDownHandler> GamePointerDownEventHandler
        {
            get
            {
                return Execute;
            }
        }

        //Pointer Up Events
        public static EatResponse OnGamePointerUpResult
        {
            get;
            private set;
        }

        private static void Execute(IGamePointerUpHandler handler, BaseEventData eventData)
        {
            // If a dispatch reaches more than one handler, each call overwrites this value and the
            // last response wins.
            OnGamePointerUpResult = handler.OnGamePointerUp(ExecuteEvents.ValidateEventData<GamePointerUpEventData>(eventData));
        }

        public static ExecuteEvents.EventFunction<IGamePointerUpHandler> GamePointerUpEventHandler
        {
            get
            {
                return Execute;
            }
        }

        //Game Hold Events
        public static EatResponse OnGameHoldResult
        {
            get;
            private set;
        }

        private static void Execute(IGameHoldHandler handler, BaseEventData eventData)
        {
            OnGameHoldResult = handler.OnGameHold(ExecuteEvents.ValidateEventData<GameHoldEventData>(eventData));
        }

        public static ExecuteEvents.EventFunction<IGameHoldHandler> GameHoldEventHandler
        {
            get
            {
                return Execute;
            }
        }

        //Game Drag Events
        public static EatResponse OnGameDragResult
        {
            get;
            private set;
        }

        private static void Execute(IGameDragHandler handler, BaseEventData eventData)
        {
            OnGameDragResult = handler.OnGameDrag(ExecuteEvents.ValidateEventData<GameDragEventData>(eventData));
        }

        public static ExecuteEvents.EventFunction<IGameDragHandler> GameDragEventHandler
        {
            get
            {
                return Execute;
            }
        }

        //Game Zoom Events
        public static EatResponse OnGameZoomResult
        {
            get;
            private set;
        }

        private static void Execute(IGameZoomHandler handler, BaseEventData eventData)
        {
            OnGameZoomResult = handler.OnGameZoom(ExecuteEvents.ValidateEventData<GameZoomEventData>(eventData));
        }

        public static ExecuteEvents.EventFunction<IGameZoomHandler> GameZoomEventHandler
        {
            get
            {
                return Execute;
            }
        }
    }
}
