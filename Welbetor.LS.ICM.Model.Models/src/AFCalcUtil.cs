/*
 * Converts Z positions between motor pulses, micrometres and millimetres using
 * ZPositionMotorWrap.MicronParPulse, and picks the refractive index used to turn glass thickness
 * into its optical equivalent.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    using Welbetor.LS.ICM.Models.ModelData;
    using Welbetor.LS.ICM.Models.ModelData.Schema;
    using Welbetor.LS.ICM.FrameWorkService;

    public class AFCalcUtil
    {
        /// <summary>
        /// 試料固有屈折率
        /// </summary>
        /// <param name="sample"></param>
        /// <returns></returns>
        public static decimal GetRefractiveIndex(SampleContainer sample)
        {
            // A cover glass index of zero falls back to the RefractiveIndexes.Glass constant.
            if (sample.CoverGlassRefractiveIndex != 0)
            {
                return sample.CoverGlassRefractiveIndex;
            }
            return RefractiveIndexes.Glass;
        }

        /// <summary>
        /// パルスをmmに
        /// </summary>
        /// <param name="pls"></param>
        /// <returns></returns>
        public static decimal PulseToMm(int pls) => pls * ZPositionMotorWrap.MicronParPulse / 1000m;

        /// <summary>
        /// mmをパルスに
        /// </summary>
        /// <param name="mm"></param>
        /// <returns></returns>
        public static int MmToPulse(decimal mm) => (int)(mm / ZPositionMotorWrap.MicronParPulse * 1000);

        /// <summary>
        /// μｍをパルスに
        /// </summary>
        /// <param name="um"></param>
        /// <returns></returns>
        public static int UmToPulse(decimal um) => (int)(um / ZPositionMotorWrap.MicronParPulse );


    }
}
