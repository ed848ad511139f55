namespace Welbetor.LS.ICM.Views.InfragisticsView.Chart
{
    #region ThumbnailMode
    /// <summary>
    /// Chart kind shown in a thumbnail pane.
    /// </summary>
    public enum ThumbnailMode
    {
        Scatter,
        Pie,
        Histogram
    }
    #endregion

    #region ShowMode
    /// <summary>
    /// Layout used when several results are displayed together.
    /// </summary>
    public enum ShowMode
    {
        /// <summary>
        /// YŽ²Ç¢Ç¸ÇÍÇÃï\é¶Ç≈ÇÊÇ¢Ç©(<-> FeatureãóÇÃÇﬂÇËÇ±Ç‡åªèÛóùμ
        /// </summary>
        Marge,
        /// <summary>
        /// DataSelectionÇ≈ë¶åãâ ÇåüéÜï™ê—
        /// </summary>
        HorizontalStack,
        /// <summary>
        /// HorizontalStackÇ©ÇÁÅAåãâ çsÇÃèáÇï¬Ç∆Ç∑ÇÈÅB•åãâ è¨Å®ëÂ…гpº
        /// </summary>
        VerticalStack,
        /// <summary>
        /// åãâ ÇçsóÒƒÃââÉNƒÅëÇ≈å∏Ç‚ÇµÇΩï\é¶Åin=1,2,4,9,16,25Å©
        /// <margin more>ådìáÇ¢Ç©ÇÁÇ±ÇÍÇÕÇÑÇ¡ÇƒÇ‹ÇπÇÒ<margin more>
        /// </summary>
        Lattice,
    }
    #endregion

    #region ColorMode
    /// <summary>
    /// Whether all series share one colour or each gets its own.
    /// </summary>
    public enum ColorMode
    {
        /// <summary>
        /// ìØÇ∂êF
        /// </summary>
        SameColor,
        /// <summary>
        /// ån<--ODrDuähwDHé÷ *<-êÆêî, DrGå«ÉÇÅ[ârê¨Ç·É_Å[<=
        /// </summary>
        EachColor
    }
    #endregion
}
