/*
 * AF waveform patterns; Undefined is value 0, so an unset pattern selects all patterns in a
 * search.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// AF波形の分類パターン。Undefined は検索条件で全パターンを指す。
    /// </summary>
    public enum EPattern
    {
        Undefined,
        Fine,
        MediumNone,
        MediumShortage,
        ImmersionNone,
        ImmersionShort,
        Divide,
        Noisy,
        LowSN,
        SampleLost,
        SecondPeakLost,
        Error,
    }
}
