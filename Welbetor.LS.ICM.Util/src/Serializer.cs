/*
 * Saves and loads one object of type T as "<TypeName>.xml" in DefaultPath, using XMLUtil.
 * DefaultPath is a static member of a generic class, so each T has its own value; it must be set
 * before Load() or Save(), because Path.Combine throws on null. Only Load(string) turns a read
 * failure into null. CopyXsltCss copies companion stylesheets with the same base name.
 */
using System.IO;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// オブジェクトを DefaultPath のフォルダに「型名.xml」として XML で保存・読込する。
    /// </summary>
    /// <typeparam name="T">Serializable 属性を持つクラス</typeparam>
    public class Serializer<T> where T : class
    {
        // 保存対象
        private readonly T target;

        /// <summary>
        /// 保存・読込するフォルダ。型ごとに一つ。
        /// </summary>
        public static string DefaultPath { get; set; }

        /// <summary>
        /// 保存対象を指定して初期化する。
        /// </summary>
        public Serializer(T target)
        {
            // The target is held by reference, so Save writes its state as it is when Save is
            // called.
            this.target = target;
        }

        // 型ごとのファイルのパス
        private static string FilePath
        {
            // For example, DefaultPath "C:\Data" with a type named CameraSetting gives
            // C:\Data\CameraSetting.xml. Only the short type name is used, so same-named types in
            // different namespaces share one file.
            get { return Path.Combine(DefaultPath, typeof(T).Name + ".xml"); }
        }

        /// <summary>
        /// ファイルを読み込む。ファイルが無い場合は null を返す。
        /// </summary>
        public static T Load()
        {
            // Unlike Load(string), any exception from reading passes on to the caller.
            return File.Exists(FilePath) ? XMLUtil.Load<T>(FilePath) : null;
        }

        /// <summary>
        /// 指定したファイルを読み込む。ファイルが無いか読み込めない場合は null を返す。
        /// </summary>
        public static T Load(string path)
        {
            try
            {
                // Only InvalidOperationException becomes null; other failures, such as IO errors,
                // still propagate.
                return File.Exists(path) ? XMLUtil.Load<T>(path) : null;
            }
            catch (System.InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// 型の XML を表示するスタイルシート(「型名.xslt」と「型名.css」)を sourceFolder から destinationFolder に写す
        /// (写し先に同じファイルがあれば上書きする。写し元に無いものは写さない)。
        /// </summary>
        public static void CopyXsltCss(string sourceFolder, string destinationFolder)
        {
            // The destination folder must already exist; it is not created.
            if (string.IsNullOrEmpty(sourceFolder) || string.IsNullOrEmpty(destinationFolder) || !Directory.Exists(destinationFolder))
            {
                return;
            }
            foreach (string extension in new[] { ".xslt", ".css" })
            {
                string source = Path.Combine(sourceFolder, typeof(T).Name + extension);
                if (File.Exists(source))
                {
                    // The true argument overwrites an existing file of the same name.
                    File.Copy(source, Path.Combine(destinationFolder, typeof(T).Name + extension), true);
                }
            }
        }

        /// <summary>
        /// 保存対象をファイルに書き込む。
        /// </summary>
        public void Save()
        {
            // This writes to the same FilePath that Load() reads.
            XMLUtil.SerializeXML(FilePath, target, "", "");
        }
    }
}
