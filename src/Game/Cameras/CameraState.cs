/*
 * Camera modes; Uninitialized is -1, so an enum field's zero default reads Default.
 */
namespace Princess.Game.Cameras {
    public enum CameraState {
        Uninitialized = -1,
        Default = 0,
        FollowTarget = 1,
        MovingTo = 2,
        UIMoveAndZoom = 3,
    }
}
