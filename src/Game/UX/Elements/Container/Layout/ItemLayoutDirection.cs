/*
 * Both is 3, which is the bitwise union of Vertical (1) and Horizontal (2).
 */
namespace Princess.Game.UX.Elements.Container.Layout
{
    public enum ItemLayoutDirection
    {
        Vertical    = 1,
        Horizontal  = 2,
        Both        = 3
    }
}
