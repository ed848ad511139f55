/*
 * Defines viewer kinds numbered in groups of tens (1–4, 11–13, 21–25, 31, 41) and two protocol
 * kinds, CV as 0 and HDD as 1.
 */
namespace Welbetor.LS.ICM.Views.OperationView.Views.Layout
{
    public enum ViewerType
    {
        Simple = 1,
        Z = 2,
        Channel = 3,
        ThreeD = 4,
        Area = 11,
        WellPlate = 12,
        Thumbnail = 13,
        Scatter = 21,
        Histogram = 22,
        Pie = 23,
        Line = 24,
        Table = 25,
        Map = 31,
        Property = 41,
    } // Viewer 유형
    public enum ProtocolType
    {
        CV,
        HDD
    }
}
