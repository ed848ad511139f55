namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// CV8000 互換のメタデータ(MeasurementMetaData.xml、ImageMetaData.zip)を測定の間作る。
    /// </summary>
    public class CV8kMetadataManager
    {
    }
}
