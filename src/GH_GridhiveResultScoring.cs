namespace Gridhive
{
    /// <summary>
    /// The scoring schemes of the "Result Scoring" input, numbered as its description lists them.
    /// </summary>
    public enum GH_GridhiveResultScoring
    {
        None,
        LiveableArea,
        BubbleArea,
        ApartmentMix,
        LiveableAreaBubbleArea,
        LiveableAreaApartmentMix,
        LiveableAreaBubbleAreaApartmentMix,
        LiveableAreaApartmentMixBubbleArea,
        BubbleAreaLiveableArea,
        BubbleAreaApartmentMix,
        BubbleAreaLiveableAreaApartmentMix,
        BubbleAreaApartmentMixLiveableArea,
        ApartmentMixLiveableArea,
        ApartmentMixBubbleArea,
        ApartmentMixLiveableAreaBubbleArea,
        ApartmentMixBubbleAreaLiveableArea,
    }
}
