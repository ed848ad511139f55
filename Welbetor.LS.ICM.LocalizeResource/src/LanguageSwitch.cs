using System.Globalization;
using System.Threading;

namespace Welbetor.LS.ICM.LocalizeResource
{
    /// <summary>
    /// Switches the language the program's texts are read in.
    /// </summary>
    public class LanguageSwitch
    {
        /// <summary>One switch for the process.</summary>
        public static LanguageSwitch Current { get; } = new LanguageSwitch();

        /// <summary>The culture the texts are read in now.</summary>
        public CultureInfo Culture => Properties.Resources.Culture ?? CultureInfo.CurrentUICulture;

        /// <summary>
        /// Reads the texts in the culture named (such as "en-US" or "ja-JP") from now on, on this
        /// thread and in the texts resource.
        /// </summary>
        public void ChangeCulture(string cultureName)
        {
            var culture = new CultureInfo(cultureName);
            Properties.Resources.Culture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }
}
