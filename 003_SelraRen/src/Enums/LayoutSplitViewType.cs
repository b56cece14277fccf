/*
 * Lists fourteen split layouts, numbered 0 to 13 in declared order; OneXOne has value 0, so it is
 * the default value.
 */
namespace SelraRen.Enums
{
    public enum LayoutSplitViewType
    {
        OneXOne,
        TwoXOne,
        ThreeXOne,
        TwoXTwo,
        ThreeXTwo1L2_2_3_4_5,
        ThreeXTwo1_2_3L2_4_5,
        ThreeXTwo,
        OneXTwo,
        OneXThree,
        ThreeXOne1_2W2,
        ThreeXOne1W2_2,
        ThreeXTwo1L2W2_2_3,
        ThreeXTwo1_2L2W2_3,
        ThreeXThree
    }
}
