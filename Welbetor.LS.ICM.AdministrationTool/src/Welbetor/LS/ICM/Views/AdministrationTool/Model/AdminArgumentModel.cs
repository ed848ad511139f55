/*
 * Extends ArgumentModel with three command-line options: machine type, silent and an 8.3 file name
 * setting. Each option is paired with a Specify flag that records whether it was given. Setting
 * Silent or Setting8dot3 raises its flag whatever the value, while MacineType raises its flag only
 * for a non-null value. The argument handlers check these flags to reject a repeated option.
 * Setting8dot3Value has no flag of its own and is set together with Setting8dot3.
 */
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Views.AdministrationTool.Model
{
    /// <summary>
    /// Administration Tool用のArgumentModel
    /// </summary>
    public class AdminArgumentModel : ArgumentModel
    {
        /// <summary>
        /// MacineTypeが指定されているかどうか
        /// </summary>
        private bool specifyMacineType = false;

        /// <summary>
        /// MacineType指定されているかのプロパティ
        /// </summary>
        public bool SpecifyMacineType
        {
            get { return specifyMacineType; }
            set { specifyMacineType = value; }
        }

        /// <summary>
        /// MacineType
        /// </summary>
        private string macineType = null;
        public string MacineType
        {
            get { return macineType; }
            set
            {
                macineType = value;
                // Assigning null clears the flag again, so the flag always matches whether a value
                // is held.
                SpecifyMacineType = macineType != null;                
            }
        }

        /// <summary>
        /// サイレントが指定されているかのプロパティ
        /// </summary>
        private bool specifySilent = false;
        public bool SpecifySilent
        {
            get { return specifySilent; }
            set { specifySilent = value; }
        }

        /// <summary>
        /// サイレント
        /// </summary>
        private bool silent = false;
        public bool Silent
        {
            get { return silent; }
            set
            {
                silent = value;
                // Even assigning false marks the option as given.
                SpecifySilent = true;
            }
        }

        /// <summary>
        /// 8.3ファイル名設定が指定されているかのプロパティ
        /// </summary>
        private bool specifySetting8dot3 = false;
        public bool SpecifySetting8dot3
        {
            get { return specifySetting8dot3; }
            set { specifySetting8dot3 = value; }
        }

        /// <summary>
        /// 8.3ファイル名設定
        /// </summary>
        private bool setting8dot3 = false;
        public bool Setting8dot3
        {
            get { return setting8dot3; }
            set
            {
                setting8dot3 = value;
                // As with Silent, any assignment marks the option as given, including false.
                SpecifySetting8dot3 = true;
            }
        }

        /// <summary>
        /// 8.3ファイル名設定値
        /// </summary>
        private CQ1AdminToolLauncher.Setting8dot3Option setting8dot3Value;
        public CQ1AdminToolLauncher.Setting8dot3Option Setting8dot3Value
        {
            get { return setting8dot3Value; }
            // Holds default(Setting8dot3Option) until an "S83" argument is parsed.
            set { setting8dot3Value = value; }
        }
    }
}
