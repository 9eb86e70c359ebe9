/*
 * Enumerations for ads: a banner's screen position and standard pixel size, each with Custom for
 * other cases, and the parental gate a rewarded video uses, addition or transcription, default or
 * custom.
 */
namespace Cytera.MobileConnector.Ads {
    public enum MCAdsAdPlacement {
        TopLeft = 0,
        TopCenter = 1,
        TopRight = 2,
        Centered = 3,
        BottomLeft = 4,
        BottomCenter = 5,
        BottomRight = 6,
        Custom = 7,
    }

    public enum MCAdsBannerType {
        Size320x50 = 0,
        Size300x250 = 1,
        Size728x90 = 2,
        Size160x600 = 3,
        Custom = 4,
    }

    public enum MPRewardedVideoParentalGateType {
        MPRewardedVideoParentalGateTypeDefaultAddition = 0,
        MPRewardedVideoParentalGateTypeCustomAddition = 1,
        MPRewardedVideoParentalGateTypeDefaultTranscription = 2,
        MPRewardedVideoParentalGateTypeCustomTranscription = 3,
    }
}
