/*
 * Banner screen positions and banner sizes as zero-based enums, each ending with Custom.
 */
using Princess.Game.UI;

public enum MNMoPubAdPlacement
{
	TopLeft = 0,
	TopCenter,
	TopRight,
	Centered,
	BottomLeft,
	BottomCenter,
	BottomRight,
	Custom,
};

public enum MNMoPubBannerType
{
	Size320x50 = 0,
	Size300x250,
	Size728x90,
	Size160x600,
	Custom,
};
