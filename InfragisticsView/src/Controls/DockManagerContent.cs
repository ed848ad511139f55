namespace Welbetor.LS.ICM.Views.InfragisticsView.Controls
{
    /// <summary>
    /// ÉâÉýÉãÅ[É^ÅÇDockWindow Contentóp
    /// </summary>
    public enum DockManagerContent
    {
        /// <summary>
        /// âÊëúÉrÉÖÅ[ÉA
        /// </summary>
        ImageViewer,
        /// <summary>
        /// É}ÉbÉv
        /// </summary>
        Map,
        /// <summary>
        /// ÉEÉFÉãìIñÿóp
        /// </summary>
        WellTable,
        /// <summary>
        /// ÉtÉBÅ[ÉãÉhìIñÿóp
        /// </summary>
        FeatureTable,
        /// <summary>
        /// âõïsóp
        /// </summary>
        GateTable,
        /// <summary>
        /// ÉTÉÄÉlÅ[ÉãçsóÒ
        /// </summary>
        ThumbnailChart1,
        /// <summary>
        /// ÉTÉÄÉlÅ[ÉãçsóÒ
        /// </summary>
        ThumbnailChart2,
        /// <summary>
        /// ÉTÉÄÉlÅ[ÉãçsóÒ
        /// </summary>
        ThumbnailChart3,
        /// <summary>
        /// ÉQÅ[Égçsóp
        /// </summary>
        GateChart,
        /// <summary>
        /// ìäó
        /// </summary>
        Dose, 
        /// <summary>
        /// ÉçÉO
        /// </summary>
        Log,
        /// <summary>
        /// èÓïÒ
        /// </summary>
        Information,
        /// <summary>
        /// cell sampler (handling) view, only with a handling machine
        /// </summary>
        CellCultureToolView,
        /// <summary>
        /// property viewer of the cell sampler
        /// </summary>
        CellCultureToolPropertyViewer,
        /// <summary>
        /// analysis export, removed by the maintenance switch when analysis is off; no pane shows it yet
        /// </summary>
        Export
    }
}
