/*
 * Callback for a modal screen's result, passing the result and a cookie, both as untyped objects.
 */
namespace Princess.Game.UX.Screens
{
    public delegate void OnScreenModalResult( object result, object cookie );
}
