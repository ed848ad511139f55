/*
 * Loads an XML alarm definition file once, in the constructor, into one code-to-AlarmInfo table
 * for each Language element, and then answers lookups for whichever language is selected. The Lang
 * objects created while loading are both the dictionary keys and the entries of Languages. Lang
 * does not override Equals or GetHashCode, so a lookup only succeeds when SelectedLanguage is one
 * of those same instances.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// アラーム定義ファイルを読み込み、言語ごとにコードからアラーム情報を引く辞書。
    /// </summary>
    /// <remarks>
    /// 定義ファイルの形式:
    /// &lt;AlarmDefine&gt;&lt;Language ShortName="en" Name="English"&gt;
    /// &lt;AlarmInfo Code="1001" Title="..."&gt;&lt;Message&gt;...&lt;/Message&gt;&lt;Action&gt;...&lt;/Action&gt;&lt;/AlarmInfo&gt;
    /// &lt;/Language&gt;&lt;/AlarmDefine&gt;
    /// </remarks>
    public class AlarmInfoDictionary
    {
        /// <summary>
        /// 言語ごとのアラーム情報
        /// </summary>
        private readonly Dictionary<Lang, Dictionary<int, AlarmInfo>> infos = new Dictionary<Lang, Dictionary<int, AlarmInfo>>();

        /// <summary>
        /// 定義ファイルを読み込む。
        /// </summary>
        /// <param name="folder">定義ファイルのフォルダパス</param>
        /// <param name="file">定義ファイルのファイル名</param>
        public AlarmInfoDictionary(string folder, string file)
        {
            // Load and parse errors are not caught, so a missing or malformed file makes the
            // constructor throw.
            XDocument doc = XDocument.Load(Path.Combine(folder, file));
            foreach (XElement language in doc.Root.Elements("Language"))
            {
                Lang lang = new Lang { ShortName = (string)language.Attribute("ShortName"), Name = (string)language.Attribute("Name") };
                // ToDictionary throws if two AlarmInfo elements in one language share a Code, and
                // the int cast throws when Code is absent; a missing Title, Message or Action just
                // becomes null.
                infos[lang] = language.Elements("AlarmInfo").ToDictionary(
                    x => (int)x.Attribute("Code"),
                    x => new AlarmInfo
                    {
                        Code = (int)x.Attribute("Code"),
                        Title = (string)x.Attribute("Title"),
                        Message = (string)x.Element("Message"),
                        Action = (string)x.Element("Action"),
                    });
                Languages.Add(lang);
            }
            // The first language in file order is selected by default; a file with no Language
            // elements leaves it null, so every GetAlarmInfo call returns null.
            SelectedLanguage = Languages.FirstOrDefault();
        }

        /// <summary>
        /// 定義ファイルにある表示言語のリスト
        /// </summary>
        public List<Lang> Languages { get; } = new List<Lang>();

        /// <summary>
        /// 選択中の表示言語
        /// </summary>
        public Lang SelectedLanguage { get; set; }

        /// <summary>
        /// 選択中の言語で、指定したコードのアラーム情報を取得する。
        /// </summary>
        /// <param name="code">アラームのコード</param>
        /// <returns>アラーム情報。定義がなければ null。</returns>
        public AlarmInfo GetAlarmInfo(int code)
        {
            Dictionary<int, AlarmInfo> table;
            AlarmInfo info;
            // Null comes back when no language is selected, when the selected Lang is not one of
            // the loaded instances, or when the code is not defined for it.
            if (SelectedLanguage != null && infos.TryGetValue(SelectedLanguage, out table) && table.TryGetValue(code, out info))
            {
                return info;
            }
            return null;
        }
    }
}
