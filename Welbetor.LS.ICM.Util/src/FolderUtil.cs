/*
 * Resolves, and unless told otherwise creates, the folder tree that holds settings, protocols,
 * logs and calibration data. Paths grow from three roots. The machine-wide root sits under
 * CommonApplicationData and is built by GetSystemSettingFolder. The per-user root sits under
 * ApplicationData and is built by GetUserSettingFolder. The share root is a fixed folder on drive
 * C, returned by GetCQ1ShareSettingFolder. Each getter asks a parent getter for its path, appends
 * one or more folder names and creates any missing level before returning, so one call can create
 * a whole chain of directories. A createdir flag set to false builds the path without creating
 * anything, while isCreateFolder only skips the last level; further helpers probe write access,
 * delete a folder with a short wait, test for absolute paths and find the running program's
 * folder.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// フォルダ名を扱うクラス
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores")]
    public class FolderUtil
    {
        /// <summary>
        /// パスの区切り文字
        /// </summary>
        public static readonly Char DSC = Path.DirectorySeparatorChar;

        /// <summary>
        /// ルートフォルダのドライブ
        /// </summary>
        public const string Root_Folder_Drive = @"D:\";

        /// <summary>
        /// ルートフォルダ名
        /// </summary>
        public const string Root_Folder = @"YRoot";

        /// <summary>
        /// デフォルト Experiment名
        /// </summary>
        public const string Default_Experiment_Folder = @"Experiment1";

        /// <summary>
        /// Analyses格納用フォルダ名
        /// </summary>
        public const string Analyses_Folder_Name = @"Analyses";

        /// <summary>
        /// デフォルト Analysisフォルダの先頭文字
        /// </summary>
        public const string Default_Analysis_Folder_Prefix = @"Analysis_";

        /// <summary>
        /// デフォルトRegion
        /// </summary>
        public const string Default_Region_Folder = @"Region";

        /// <summary>
        /// プレビューフォルダ
        /// </summary>
        public const string Preview_Folder = @"Preview";

        /// <summary>
        /// プレビューアナリシスフォルダ
        /// </summary>
        public const string Preview_Analysis_Folder = @"PreviewAnalysis";

        /// <summary>
        /// キャリブレーションフォルダ
        /// </summary>
        public const string Measurement_Calibration_Folder = @"Calibration";

        /// <summary>
        /// ログフォルダ
        /// </summary>
        public const string Measurement_Log_Folder = @"Log";

        /// <summary>
        /// 共有フォルダに配置する場合でユーザごとも配置するフォルダ
        /// </summary>
        /// <remarks>
        /// ユーザ毎も配置
        /// システム毎の場合は以下の通りのフォルダ名
        /// System_Configuration_Folder
        /// System_Condition_Folder
        /// Template_Protocol_Folder
        /// Template_Application_Folder
        /// Template_Analysis_Protocol_Folder
        /// System_Log_Folder
        /// Camera_Log_Folder
        /// </remarks>
        public const string System_Configuration_Folder = @"SystemConfiguration";

        /// <summary>
        /// 状態格納フォルダ
        /// </summary>
        public const string System_Condition_Folder = @"SystemCondition";

        /// <summary>
        /// デフォルトプロトコル格納フォルダ
        /// </summary>
        public const string Template_Protocol_Folder = @"TemplateProtocol";

        /// <summary>
        /// デフォルトアプリケーションのフォルダ
        /// </summary>
        public const string Template_Application_Folder = @"TemplateApplication";

        /// <summary>
        /// デフォルトプロトコル格納フォルダ
        /// </summary>
        public const string Template_Analysis_Protocol_Folder = @"TemplateAnalysisProtocol";

        /// <summary>
        /// ログ格納フォルダ
        /// </summary>
        public const string System_Log_Folder = @"SystemLog";

        /// <summary>
        /// カメラログ格納フォルダ
        /// </summary>
        public const string Camera_Log_Folder = @"CameraLog";

        /// <summary>
        /// ユーザの各種設定ファイル格納フォルダ
        /// </summary>
        /// <remarks>
        /// ユーザ毎で配置するフォルダ
        /// ユーザ毎の場合は以下の通りのフォルダ名
        /// User_Configuration_Folder     
        /// User_Condition_Folder
        /// Protocol_Folder
        /// Analysis_Protocol_Folder
        /// </remarks>
        public const string User_Configuration_Folder = @"UserConfiguration";

        /// <summary>
        /// ユーザコンフィグレーションフォルダ
        /// </summary>
        public const string User_Condition_Folder = @"UserCondition";

        /// <summary>
        /// プロトコル格納フォルダ
        /// </summary>
        public const string Protocol_Folder = @"Protocol";


        /// <summary>
        /// 色収差補正用プロトコル格納フォルダ
        /// </summary>
        public const string ChromaticAberration_Folder = @"ChromaticAberration";

        /// <summary>
        /// フラットフィールド補正用プロトコル格納フォルダ
        /// </summary>
        public const string FlatField_Folder = @"FlatField";

        /// <summary>
        /// アナリシスプロトコル格納フォルダ
        /// </summary>
        public const string Analysis_Protocol_Folder = @"AnalysisProtocol";

        /// <summary>
        /// アタッチメント格納フォルダ
        /// </summary>
        public const string Attachment_Folder = @"Attachment";

        /// <summary>
        /// コンテナ格納フォルダ
        /// </summary>
        public const string Container_Folder = @"Container";

        /// <summary>
        /// Tool格納フォルダ
        /// </summary>
        public const string Tool_Folder = @"Tool";

        /// <summary>
        /// ライセンスファイルフォルダ
        /// </summary>
        public const string Share_Activation_Folder = @"Activation";

        /// <summary>
        /// キャリブレーションファイルフォルダ
        /// </summary>
        public const string Share_Calibration_Folder = @"Calibration";

        /// <summary>
        /// キャリブレーションログフォルダ
        /// </summary>
        public const string Share_CalibrationLog_Folder = @"CalibrationLog";

        /// <summary>
        /// キャリブレーションセッティングフォルダ
        /// </summary>
        public const string Share_CalibrationSetting_Folder = @"CalibrationSetting";

        /// <summary>
        /// アプリケーションフォルダ
        /// </summary>
        public const string System_Application_Folder = @"SystemApplication";

        /// <summary>
        /// 共有フォルダキャリブレーションプロトコル格納フォルダ
        /// </summary>
        public const string Calibration_Protocol_Folder_For_Install_Folder = @"CalibrationProtocol";

        /// <summary>
        /// 共有フォルダポストプロセス設定格納フォルダ
        /// </summary>
        public const string Post_Process_Setting_Folder_For_Install_Folder = @"PostProcessSetting";

        /// <summary>
        /// CVPostProcessor設定格納フォルダ
        /// </summary>
        public const string CVPostProcessor_Setting_Folder = "CVPostProcessor";

        /// <summary>
        /// CVPostProcessorログ格納フォルダ
        /// </summary>
        public const string CVPostProcessor_Log_Folder = @"Log";

        /// <summary>
        /// ライセンス規約ファイル格納フォルダ
        /// </summary>
        public const string License_Agreement_Folder = @"LicenseAgreement";

        /// <summary>
        /// 自己診断フォルダ
        /// </summary>
        public const string SelfDiagnosis_Folder = @"SelfDiagnosis";

        /// <summary>
        /// プリセットチャンネルフォルダ名
        /// </summary>
        public const string Preset_Channel_Folder = @"PresetChannel";

        /// <summary>
        /// ターゲットサーチプロトコルフォルダ名
        /// </summary>
        public const string Target_Search_Protocol_Folder = @"TargetSearchProtocol";

        /// <summary>
        /// 簡易的な自己診断フォルダ
        /// </summary>
        public const string SimpleDiagnosis_Folder = @"SimpleDiagnosis";

        /// <summary>
        /// 実行ファイルのディレクトリ取得
        /// </summary>
        /// <returns>実行ファイルのディレクトリ</returns>
        public static string GetExcutionRootFolder()
        {
            // FileInfo only parses the location string and does not open the file; the location
            // comes from VersionInfoCollecter.MainAssembly rather than from the entry assembly
            // that GetAppStartupFolder uses.
            FileInfo file = new FileInfo(VersionInfoCollecter.MainAssembly.Location);
            // DirectoryName is the location without its file name, so a location such as
            // D:\Tools\App.exe yields D:\Tools.
            string startupdir = file.DirectoryName;

            return startupdir;
        }


        /// <summary>
        /// SystemドライブのPathを更新する。
        /// </summary>
        /// <returns>カレントのSystemドライブ</returns>
        public static string GetSystemRootFolder()
        {
            // SpecialFolder.System is the Windows system directory, and GetPathRoot keeps only its
            // root, so a system directory at C:\Windows\system32 gives C:\; nothing is stored, and
            // each call reads the current value again.
            return System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
        }


        /// <summary>
        /// システム設定フォルダを取得
        /// </summary>
        /// <param name="createdir"> ディレクトリ作成フラグ </param>
        /// <returns>システム設定フォルダ名</returns>
        public static string GetSystemSettingFolder(bool createdir = true)
        {
            // The first level is the machine-wide CommonApplicationData folder, shared by all
            // users, joined by plain concatenation with DSC to the company value from
            // VersionInfoCollecter.
            string ret = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + DSC + VersionInfoCollecter.AssemblyCompany;

            // With createdir false, neither this level nor the product level is created, so
            // callers can learn the path with no side effect on disk.
            if (createdir)
            {
                CheakDirectory(ret);
            }

            // The raw product value names the second level, so company X and product Y give
            // <CommonApplicationData>\X\Y.
            string product = VersionInfoCollecter.AssemblyProductRaw;

            ret = ret + DSC + product;

            if (createdir)
            {
                CheakDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// 共有設定フォルダを取得
        /// </summary>
        /// <returns>共有設定フォルダ名</returns>
        public static string GetCQ1ShareSettingFolder()
        {
            // The share root is a fixed absolute path on drive C and does not depend on the user,
            // on the product value or on the system drive reported by GetSystemRootFolder.
            string ret = @"C:\CQ1ShareSetting";

            // This root is created on every call with no opt-out, so every getter built on it,
            // including the diagnosis getters called with isCreateFolder false, creates this
            // folder.
            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// ライセンスファイル格納フォルダを取得
        /// </summary>
        /// <returns>ライセンスファイル格納フォルダ</returns>
        public static string GetActivationFolder()
        {
            // The activation folder is a direct child of the share root; Path.Combine supplies the
            // separator that the concatenating getters add with DSC.
            string ret = Path.Combine(GetCQ1ShareSettingFolder(), Share_Activation_Folder);

            // The Exists test only avoids a needless call, since CreateDirectory also succeeds on
            // a folder that already exists; the same pattern repeats in the share-based getters
            // below.
            if (!Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// キャリブレーションファイル格納フォルダーを取得
        /// </summary>
        /// <returns>キャリブレーションファイル格納フォルダ</returns>
        public static string GetCalibrationFolder()
        {
            // The calibration file folder is the share root plus Share_Calibration_Folder, so
            // every user and product sees the same folder.
            string ret = Path.Combine(GetCQ1ShareSettingFolder(), Share_Calibration_Folder);

            if (!Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// キャリブレーションログフォルダを取得
        /// </summary>
        /// <returns>キャリブレーションログフォルダ</returns>
        public static string GetCalibrationLogFolder()
        {
            // The calibration log folder sits next to the calibration folder under the share root.
            string ret = Path.Combine(GetCQ1ShareSettingFolder(), Share_CalibrationLog_Folder);

            if (!Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// キャリブレーションセッティングフォルダを取得
        /// </summary>
        /// <returns>キャリブレーションセッティングフォルダ</returns>
        public static string GetCalibrationSettingFolder()
        {
            // CalibrationSetting is the parent of the calibration protocol tree built by the next
            // three getters.
            string ret = Path.Combine(GetCQ1ShareSettingFolder(), Share_CalibrationSetting_Folder);

            if (!Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// キャリブレーションプロトコルフォルダを取得
        /// </summary>
        /// <returns>キャリブレーションプロトコルフォルダ</returns>
        public static string GetCalibrationProtocolFolder()
        {
            // The chain here is share root, then CalibrationSetting, then Protocol; one call
            // creates any of the three levels that are missing.
            string ret = Path.Combine(GetCalibrationSettingFolder(), Protocol_Folder);

            if (!Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// 色収差補正用キャリブレーションプロトコルフォルダを取得
        /// </summary>
        /// <returns>色収差補正用キャリブレーションプロトコルフォルダ</returns>
        public static string GetChromaticAberrationCalibrationProtocolFolder()
        {
            // This goes one level below GetCalibrationProtocolFolder, so a call can create the
            // share root, CalibrationSetting, Protocol and ChromaticAberration, in that order.
            string ret = Path.Combine(GetCalibrationProtocolFolder(), ChromaticAberration_Folder);

            if (!Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// フラットフィールド補正用キャリブレーションプロトコルフォルダを取得
        /// </summary>
        /// <returns>フラットフィールド補正用キャリブレーションプロトコルフォルダ</returns>
        public static string GetFlatFieldCalibrationProtocolFolder()
        {
            // This is the sibling of the chromatic aberration folder: <share
            // root>\CalibrationSetting\Protocol\FlatField.
            string ret = Path.Combine(GetCalibrationProtocolFolder(), FlatField_Folder);

            if (!Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// 自己診断フォルダを取得
        /// </summary>
        /// <returns>自己診断フォルダ</returns>
        public static string GetSelfDiagnosisFolder(bool isCreateFolder = true)
        {
            // GetCQ1ShareSettingFolder creates the share root even when isCreateFolder is false;
            // the flag controls only the SelfDiagnosis level.
            string ret = Path.Combine(GetCQ1ShareSettingFolder(), SelfDiagnosis_Folder);

            // The && short-circuits, so with the flag false the disk is not even checked for this
            // level.
            if (isCreateFolder && !Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// 簡易的な自己診断フォルダを取得
        /// </summary>
        /// <returns>簡易的な自己診断フォルダ</returns>
        public static string GetSimpleDiagnosisFolder(bool isCreateFolder = true)
        {
            // This has the same shape as GetSelfDiagnosisFolder with SimpleDiagnosis as the last
            // level, and again the flag affects only that level.
            string ret = Path.Combine(GetCQ1ShareSettingFolder(), SimpleDiagnosis_Folder);

            if (isCreateFolder && !Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// ユーザ設定フォルダを取得
        /// </summary>
        /// <returns>ユーザ設定フォルダ名</returns>
        public static string GetUserSettingFolder()
        {
            // The per-user root is the current user's ApplicationData folder plus the company
            // value, so each Windows user gets a separate tree; unlike GetSystemSettingFolder,
            // there is no flag, and missing folders are created on every call.
            string ret = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + DSC + VersionInfoCollecter.AssemblyCompany;
            string product = VersionInfoCollecter.AssemblyProductRaw;

            // For company X and product Y this gives <ApplicationData>\X\Y; only the final path is
            // checked, and CreateDirectory makes any missing company level along with it.
            ret = ret + DSC + product;

            if (!Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// システムコンフィグレーションフォルダを取得
        /// </summary>
        /// <param name="createdir"> ディレクトリ作成フラグ </param>
        /// <returns>システムコンフィグレーションフォルダ</returns>
        public static string GetSystemConfiguration(bool createdir = true)
        {
            // createdir is passed on to GetSystemSettingFolder, so false skips creation at the
            // company, product and SystemConfiguration levels alike.
            string ret = GetSystemSettingFolder(createdir) + DSC + System_Configuration_Folder;

            if (createdir)
            {
                CheakDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// システム状態格納フォルダを取得
        /// </summary>
        /// <returns>システム状態格納フォルダ</returns>
        public static string GetSystemCondition()//システム共通
        {
            // GetSystemSettingFolder runs with its default of true, so the machine-wide company
            // and product levels are created as well.
            string ret = GetSystemSettingFolder() + DSC + System_Condition_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// システム用プロトコル格納フォルダを取得
        /// </summary>
        /// <returns>システム用プロトコル格納フォルダ</returns>
        public static string GetSystemTemplateProtocol()//システム共通
        {
            // This machine-wide TemplateProtocol folder is shared by all users, unlike the
            // per-user Protocol folder that GetUserProtocol returns.
            string ret = GetSystemSettingFolder() + DSC + Template_Protocol_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// システム用アプリケーション格納フォルダを取得
        /// </summary>
        /// <returns>システム用アプリケーション格納フォルダ</returns>
        public static string GetSystemTemplateApplicationFolder(
            bool createdir = true)
        {
            // createdir is honored at every level, as in GetSystemConfiguration; with false, the
            // whole chain is only computed.
            string ret = GetSystemSettingFolder(createdir) + DSC + Template_Application_Folder;

            if (createdir)
            {
                CheakDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// システム用アナリシスプロトコル格納フォルダを取得
        /// </summary>
        /// <returns>システム用アナリシスプロトコル格納フォルダ</returns>
        public static string GetSystemTemplateAnalysisProtocolFolder()//システム共通
        {
            // This is the machine-wide TemplateAnalysisProtocol folder; its per-user counterpart
            // is GetUserAnalysisProtocol.
            string ret = GetSystemSettingFolder() + DSC + Template_Analysis_Protocol_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// システムログ格納フォルダ
        /// </summary>
        /// <returns>システムログ格納フォルダ。</returns>
        public static string GetSystemLog()//システム共通
        {
            // System logs go under the share root on drive C, not under the CommonApplicationData
            // tree that the template getters use.
            string ret = GetCQ1ShareSettingFolder() + DSC + System_Log_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// カメラログ格納フォルダ
        /// </summary>
        /// <returns>カメラログ格納フォルダ。</returns>
        public static string GetCameraLog()//システム共通
        {
            // Camera logs also go under the share root, next to SystemLog.
            string ret = GetCQ1ShareSettingFolder() + DSC + Camera_Log_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// PDCalibrationTool格納フォルダ
        /// </summary>
        /// <returns>PDCalibrationTool格納フォルダ。</returns>
        public static string GetPDCalibrationTool()//システム共通
        {
            // The folder name is an inline literal rather than a constant, so renaming the folder
            // means editing this string.
            string ret = GetSystemSettingFolder() + DSC + "PDCalibrationTool";

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// Tool格納フォルダ
        /// </summary>
        /// <returns>Tool格納フォルダ。</returns>
        public static string GetTool()//システム共通
        {
            // This uses the literal AdjustmentTool under the machine-wide folder, while the
            // per-user GetUserTool uses Tool_Folder.
            string ret = GetSystemSettingFolder() + DSC + "AdjustmentTool";

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// 管理ツール格納フォルダ
        /// </summary>
        /// <returns>管理ツール格納フォルダ。</returns>
        public static string GetAdministrationTool()//システム共通
        {
            // AdministrationTool sits next to AdjustmentTool and PDCalibrationTool in the
            // machine-wide tree.
            string ret = GetSystemSettingFolder() + DSC + "AdministrationTool";

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// ユーザコンフィグレーションフォルダ
        /// </summary>
        /// <returns>ユーザコンフィグレーションフォルダ。</returns>
        public static string GetUserConfiguration()
        {
            // GetUserSettingFolder creates the per-user root before UserConfiguration is appended
            // and created.
            string ret = GetUserSettingFolder() + DSC + User_Configuration_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// ユーザ状態格納フォルダ。
        /// </summary>
        /// <returns>ユーザ状態格納フォルダ。</returns>
        public static string GetUserCondition()
        {
            // UserCondition is a per-user folder next to UserConfiguration.
            string ret = GetUserSettingFolder() + DSC + User_Condition_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// ユーザプロトコル格納フォルダ
        /// </summary>
        /// <returns>ユーザプロトコル格納フォルダ</returns>
        public static string GetUserProtocol()
        {
            // The same Protocol name is also used under CalibrationSetting by
            // GetCalibrationProtocolFolder, but this one is per user.
            string ret = GetUserSettingFolder() + DSC + Protocol_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// ユーザのアナリシスプロトコルを格納するフォルダ
        /// </summary>
        /// <returns>ユーザアナリシスプロトコル格納フォルダ。</returns>
        public static string GetUserAnalysisProtocol()
        {
            string ret = GetUserSettingFolder() + DSC + Analysis_Protocol_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// ユーザの履歴ファイルを格納するフォルダ
        /// </summary>
        /// <returns>ユーザ履歴格納フォルダ</returns>
        public static string GetUserHistory()
        {
            // History is an inline name rather than a constant.
            string ret = GetUserSettingFolder() + DSC + @"History";

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// システム用プリセットチャンネル格納フォルダを取得
        /// </summary>
        /// <returns>システム用プリセットチャンネル格納フォルダ</returns>
        public static string GetSystemPresetChannel()//システム共通
        {
            // GetUserPresetChannel builds the same PresetChannel name under the per-user root
            // instead.
            string ret = GetSystemSettingFolder() + DSC + Preset_Channel_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// ユーザのプリセットチャンネル格納フォルダ
        /// </summary>
        /// <returns>ユーザプリセットチャンネル格納フォルダ</returns>
        public static string GetUserPresetChannel()
        {
            string ret = GetUserSettingFolder() + DSC + Preset_Channel_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// ユーザのターゲットサーチプロトコル格納フォルダ
        /// </summary>
        /// <returns>ユーザターゲットサーチプロトコル格納フォルダ</returns>
        public static string GetUserTargetSearchProtocol()
        {
            string ret = GetUserSettingFolder() + DSC + Target_Search_Protocol_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// ユーザの作業フォルダ
        /// </summary>
        /// <returns>ユーザ作業フォルダ</returns>
        public static string GetUserWork()
        {
            // Work is an inline name rather than a constant.
            string ret = GetUserSettingFolder() + DSC + @"Work";

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// ユーザのTool格納フォルダ
        /// </summary>
        /// <returns>ユーザTool格納フォルダ</returns>
        public static string GetUserTool()
        {
            // The result lies two levels below the user root, at <user root>\Tool\Report; only the
            // Report path is checked, and CreateDirectory makes the Tool level along with it.
            string ret = (GetUserSettingFolder() + DSC + Tool_Folder) + DSC + "Report";

            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// システム設定フォルダのアタッチメント
        /// </summary>
        /// <remarks>
        /// 共通の資料を添付するフォルダ
        /// </remarks>
        public static string GetSystemConfigurationAttachment()//システム共通
        {
            // GetSystemConfiguration runs with its default of true, so SystemConfiguration and its
            // parents exist before Attachment is created.
            string ret = GetSystemConfiguration() + DSC + Attachment_Folder;
            CheakDirectory(ret);

            return ret;
        }

        /// <summary>
        /// システム設定フォルダのコンテナ
        /// </summary>
        /// <param name="createdir">生成フラグ</param>
        /// <remarks>
        /// 共通のコンテナを配置するフォルダ
        /// </remarks>
        public static string GetSystemConfigurationContainer(bool createdir = true)
        {
            // createdir flows through GetSystemConfiguration into GetSystemSettingFolder, so false
            // creates nothing at any level.
            string ret = GetSystemConfiguration(createdir) + DSC + Container_Folder;

            if (createdir)
            {
                CheakDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// ユーザ設定フォルダのコンテナ
        /// </summary>
        /// <remarks>
        /// ユーザ単位でコンテナを配置するフォルダ
        /// </remarks>
        public static string GetUserConfigurationContainer()
        {
            // This is the per-user counterpart of GetSystemConfigurationContainer, with no flag:
            // <user root>\UserConfiguration\Container.
            string ret = GetUserConfiguration() + DSC + Container_Folder;

            CheakDirectory(ret);

            return ret;
        }

        /// <summary> 
        /// 実行ファイルの位置する場所を取得する
        /// </summary>
        /// <returns> 実行ファイルの位置する場所や空文字（Assemblyがない場合） </returns>
        public static string GetAppStartupFolder()
        {
            // GetEntryAssembly can be null when managed code is started from an unmanaged host; in
            // that case an empty string is returned instead of a path.
            Assembly assem = Assembly.GetEntryAssembly();

            if (assem == null)
            {
                return string.Empty;
            }

            // This relies on the entry assembly, so the result can differ from
            // GetExcutionRootFolder when VersionInfoCollecter.MainAssembly is a different
            // assembly.
            String dir = Path.GetDirectoryName(assem.Location);

            return dir;
        }


        /// <summary>
        /// CVPostProcess設定フォルダを取得
        /// </summary>
        /// <param name="createdir"> ディレクトリ作成フラグ </param>
        /// <returns>CVPostProcess設定フォルダ名</returns>
        public static string GetCVPostProcessSystemSettingFolder(bool createdir = true)
        {
            // The build is the same as GetSystemSettingFolder, but the second level is
            // CVPostProcessor_Setting_Folder instead of the product value, so this folder sits
            // next to the product folder under the company folder.
            string ret = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + DSC + VersionInfoCollecter.AssemblyCompany;

            if (createdir)
            {
                CheakDirectory(ret);
            }

            ret = ret + DSC + CVPostProcessor_Setting_Folder;

            if (createdir)
            {
                CheakDirectory(ret);
            }

            return ret;
        }

        /// <summary>
        /// CVPostProcess Logフォルダを取得
        /// </summary>
        /// <param name="createdir"> ディレクトリ作成フラグ </param>
        /// <returns>CVPostProcess Logフォルダ名</returns>
        public static string GetCVPostProcessSystemLogFolder(bool createdir = true)
        {
            // createdir is passed on, so false leaves both parent levels uncreated too.
            string ret = GetCVPostProcessSystemSettingFolder(createdir);

            // The result is <CommonApplicationData>\<company>\CVPostProcessor\Log.
            ret = ret + DSC + CVPostProcessor_Log_Folder;

            if (createdir)
            {
                CheakDirectory(ret);
            }

            return ret;
        }


        /// <summary>
        /// フォルダの存在確認を行う。無かった場合は生成する。
        /// </summary>
        /// <param name="target">Directoryパス</param>
        public static void CheakDirectory(string target)
        {
            // CreateDirectory makes every missing parent, so a deep target is created in one call;
            // it also accepts a folder made by someone else after the check. Failures such as
            // missing rights or an invalid path reach the caller as exceptions.
            if (!Directory.Exists(target))
            {
                Directory.CreateDirectory(target);
            }
        }

        /// <summary>
        /// 指定したパスフォルダへの アクセス権限の確認を行います。
        /// </summary>
        /// <param name="path">確認対象のフォルダパス</param>
        /// <param name="message">エラーメッセージ</param>
        public static bool CheckAccessFolder(string path, out string message)
        {
            // The probe file has a fixed name, and that name is removed from any error text below
            // so the message points at the folder.
            string testFileName = "file_writing_test._txt_";
            try
            {
                string testFilePath = Path.Combine(path, testFileName);
                // CreateText creates or overwrites the probe file; a successful create and write
                // shows that the folder is writable, and the using block releases the handle
                // before deletion.
                using (StreamWriter sw = File.CreateText(testFilePath))
                {
                    sw.WriteLine("test");
                }
                Thread.Sleep(10);
                // Deletion must succeed too, so a folder that allows creating files but not
                // deleting them counts as not accessible, and the probe file then remains.
                File.Delete(testFilePath);
            }
            catch (Exception ex)
            {
                // For example, an error text that mentions D:\Data\file_writing_test._txt_ becomes
                // the same text with D:\Data\ in its place.
                message = ex.Message.Replace(testFileName, "");
                return false;
            }

            // message is null only on success, so callers should test the return value before
            // reading it.
            message = null;
            return true;
        }


        /// <summary>
        /// フォルダの削除を行います。
        /// </summary>
        /// <param name="path">削除するフォルダパス</param>
        /// <param name="exception">例外メッセージ</param>
        /// <returns>削除完了時にTureが返る</returns>
        public static bool DeleteFolder(string path, out Exception exception)
        {
            #region 指定値取得
            // Up to five extra checks, 50 ms apart, mean the method waits at most about 250 ms
            // after Delete returns for the folder to disappear.
            int checkCount = 5;
            int i = 0;
            #endregion

            bool isDeleted = true;
            exception = null;

            try
            {
                // With recursive set to true, all files and subfolders are removed; a folder that
                // does not exist makes Delete throw DirectoryNotFoundException, so an already
                // missing folder yields false with that exception.
                System.IO.Directory.Delete(path, true);
                isDeleted = !System.IO.Directory.Exists(path);

                // The increment clause advances i and rechecks existence after each sleep, and the
                // loop stops once the folder is gone or i reaches checkCount; if the folder still
                // exists after five checks, the method returns false with exception left null.
                for (; !isDeleted && checkCount > i; i++, isDeleted = !System.IO.Directory.Exists(path))
                {
                    Thread.Sleep(50);
                }

            }
            catch (Exception ex)
            {
                // Any failure, including a delete that removed only part of the tree, yields false
                // and hands the exception to the caller instead of throwing it.
                isDeleted = false;
                exception = ex;
            }

            return isDeleted;
        }

        /// <summary>
        /// 絶対パスチェック
        /// </summary>
        /// <param name="path">パス</param>
        /// <returns>絶対パスならばtrue</returns>
        public static bool CheckIsPathRooted(string path)
        {
            // A null string, or one shorter than three characters, cannot hold a prefix such as
            // C:\ or \\ followed by a name, so it counts as not absolute.
            if (path == null || path.Length < 3)
            {
                return false;
            }

            // Only two forms count: a drive path such as C:\data, with a colon at index 1 and a
            // backslash at index 2, and a UNC path such as \\server\share; forward-slash forms and
            // C:relative return false.
            if ((path[1] == ':' && path[2] == '\\') || (path[0] == '\\' && path[1] == '\\'))// 絶対パス
            {
                return true;
            }

            return false;
        }
    }
}
