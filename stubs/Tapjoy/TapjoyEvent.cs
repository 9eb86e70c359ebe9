// Stand-in for the Tapjoy SDK's event types (TapjoyEvent, TapjoyEventRequest): the game only names them as callback argument types.
/// <summary>
/// A Tapjoy placement event. The game's code only receives it in ITapjoyEvent callbacks, so it has
/// no members here.
/// </summary>
public class TapjoyEvent
{
}

/// <summary>
/// An action a Tapjoy event asks the game to perform. The game's code only receives it in
/// ITapjoyEvent.DidRequestAction, so it has no members here.
/// </summary>
public class TapjoyEventRequest
{
}
