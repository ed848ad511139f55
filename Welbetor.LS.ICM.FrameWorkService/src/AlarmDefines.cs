/// <summary>
/// アラームのコードを定義した列挙型。
/// このクラスは、自動生成コードが格納されている。
/// </summary>
public enum AlarmDefines
{
    /// <summary>メジャーエラー</summary>
    TIMELAPS_PROCESS_EXCEPTION = 1001,
    /// <summary>メジャーエラー</summary>
    PREVIEW_PROCESS_EXCEPTION = 1002,
    /// <summary>マイナーアラーム</summary>
    IMAGEWRITER_THREAD_EXCEPTION = 1003,
    /// <summary>マイナーアラーム</summary>
    OUT_OF_MEMORY_EXCEPTION = 1004,
    /// <summary>マイナーアラーム</summary>
    IMAGE_ANALYSIS_EXCEPTION = 1005,
    /// <summary>マイナーアラーム</summary>
    SYSTEM_LOG_EXCEPTION = 1006,
    /// <summary>マイナーアラーム</summary>
    MEASUREMENT_LOG_EXCEPTION = 1007,
    /// <summary>アラーム</summary>
    NOT_SELECTEDLENS_EXCEPTION = 1101,
    /// <summary>アラーム</summary>
    NOT_SELECTEDSAMPLE_EXCEPTION = 1102,
    /// <summary>アラーム</summary>
    NOT_EXISTDEFAULTCHANNEL_EXCEPTION = 1103,
    /// <summary>アラーム</summary>
    NOT_EXISTEXPERIMENTFOLDER_EXCEPTION = 1104,
    /// <summary>アラーム</summary>
    NOT_CONNECTREADER = 1105,
    /// <summary>アラーム</summary>
    NOT_CONNECTTASKERROR = 1106,
    /// <summary>アラーム</summary>
    INCORRECT_COMBINATION_LENS_AND_SAMPLE = 1107,
    /// <summary>マイナーアラーム</summary>
    DEVICE_INIT_ERROR = 1108,
    /// <summary>マイナーアラーム</summary>
    LENS_ROM_INITIALIZ_EERROR = 1109,
    /// <summary>注意報</summary>
    PLASTICBOTTOM_OILLENS_CAUTION = 1110,
    /// <summary>注意報</summary>
    OILYLENS_SAMPLESELECT_CAUTION = 1111,
    /// <summary>アラーム</summary>
    Chamber_Water_Shortage = 1200,
    /// <summary>アラーム</summary>
    Chamber_Water_Full = 1201,
    /// <summary>アラーム</summary>
    FlatFieldCalibration_Aborted = 1202,
    /// <summary>アラーム</summary>
    FlatFieldCorrection_Aborted = 1203,
    /// <summary>アラーム</summary>
    TemperatureController_Error = 1204,
    /// <summary>アラーム</summary>
    AutoFocusFaild_Alarm = 1205,
    /// <summary>アラーム</summary>
    AutoFocusCurrentFieldFaild_Nearest = 1206,
    /// <summary>アラーム</summary>
    AutoFocusCurrentFieldFaild_Previous = 1207,
    /// <summary>アラーム</summary>
    AutoFocusCurrentFieldFaild_Teaching = 1208,
    /// <summary>アラーム</summary>
    ChromaticAberrationParameterCalculation_Aborted = 1209,
    /// <summary>注意報</summary>
    CV8k_METADATA_OUTPUT_PROJECTION_CAUTION = 1400,
    /// <summary>注意報</summary>
    CV8k_METADATA_EACHAREA_CAUTION = 1401,
    /// <summary>注意報</summary>
    CV8k_METADATA_VARIABLETIMELAPSE_CAUTION = 1402,
    /// <summary>注意報</summary>
    CV8k_METADATA_DIVIDEFOLDER_CAUTION = 1403,
    /// <summary>アラーム</summary>
    CV8k_METADATA_EACHOVERLAPXY_ALARM = 1450,
    /// <summary>アラーム</summary>
    LaserNotFound = 2001,
    /// <summary>アラーム</summary>
    CO2CalibrationFormulaError = 2002,
    /// <summary>注意報</summary>
    CautionOfSendToFunction = 2003,
    /// <summary>注意報</summary>
    Alarm_Of_ImageAF_Using_BrightField = 2004,
    /// <summary>警報(ハンドリング装置の給水の漏れ)</summary>
    PFA_AL_2005 = 2005,
    /// <summary>注意報</summary>
    WRN_2002 = 2102,
    /// <summary>警報</summary>
    WRN_2005 = 2105,
    /// <summary>アラーム</summary>
    SEC_ICM_CALIBRATION_ERROR = 2110,
    /// <summary>警報</summary>
    E_System = 2111,
    /// <summary>アラーム</summary>
    ERR_EXCEPTION1 = 2112,
    /// <summary>注意報</summary>
    WARN_SOFT_FOCUS = 2113,
    /// <summary>注意報</summary>
    DNR_OOP_LENS_WILL_BE_MOVED_DUE_TO_NOT_AVAILABLE = 2114,
    /// <summary>注意報</summary>
    INFO_DeviceReset = 2115,
    /// <summary>アラーム</summary>
    DoorCoverIsOpen = 2116,
    /// <summary>警報</summary>
    DeviceCommunicationRetry = 2117,
    /// <summary>警報</summary>
    WaterSupplierWarning = 2118,
    /// <summary>警報</summary>
    TEMPERATURE_CANNOT_CALCULATE_SAMPLE_TEMPERATURE = 2119,
    /// <summary>警報</summary>
    EXCEPTION_NOT_DEFINED = 2120,
    /// <summary>警告: 装置のインターロックが開いている</summary>
    Warning_InternalLockingOpen = 2121,
    /// <summary>アラーム: 想定していないエラー</summary>
    UnintendedErrorOccurred_ICM_PleaseTellTheErrorTo_ = 2122,
    /// <summary>アラーム</summary>
    CAMERA_GAIN_PROTECTED = 7001,
    /// <summary>アラーム</summary>
    TATEJIMA_PROBLEM = 7002,
    /// <summary>アラーム</summary>
    FlatFieldCalibrationFileNotFound = 7003,
    /// <summary>アラーム</summary>
    DarkFrameImageFileNotFound = 7004,
    /// <summary>アラーム</summary>
    FlatFieldCorrection_CameraTemperature = 7005,
    /// <summary>マイナーエラー</summary>
    CCVErrorManager_E_IllegalPrimaryID = 30001,
    /// <summary>マイナーエラー</summary>
    CCVErrorManager_E_IllegalSecondaryID = 30002,
    /// <summary>マイナーエラー</summary>
    CCVErrorManager_E_IllegalChannelNum = 30003,
    /// <summary>マイナーエラー</summary>
    CCVErrorManager_E_IllegalParameter = 30004,
    /// <summary>マイナーエラー</summary>
    CCVErrorManager_E_IllegalSequenceID = 30005,
    /// <summary>マイナーエラー</summary>
    CCVErrorManager_E_Interlocked = 30010,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_DevMotorInit = 30101,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_DevMotAlarm = 30102,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_DevMotOrgLost = 30103,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_DevMotTimeout = 30104,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_DevMotorSendCmd = 30105,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_DevMotorReceiveMsg = 30106,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_DevMotorCollisionAlm = 30107,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_DevMotorILockAbort = 30108,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_DevMotorAddressError = 30109,
    /// <summary>ダイアログエラー</summary>
    CCVErrorManager_E_LaserUnstable = 30201,
    /// <summary>ダイアログエラー</summary>
    CCVErrorManager_E_LaserAlarm = 30202,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_LaserShutterFail = 30211,
    /// <summary>マイナーエラー</summary>
    CCVErrorManager_E_SI_SendCmd = 30301,
    /// <summary>マイナーエラー</summary>
    CCVErrorManager_E_SI_ReceiveMsg = 30302,
    /// <summary>マイナーエラー</summary>
    CCVErrorManager_E_SI_IllegalReciveMsg = 30303,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_ADGetError = 30601,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_DASetError = 30701,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_IOExpReadError = 30801,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_IOExpWriteError = 30802,
    /// <summary>マイナーエラー</summary>
    CCVErrorManager_E_SystemGetError = 32001,
    /// <summary>マイナーエラー</summary>
    CCVErrorManager_E_SystemSetError = 32002,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_SetupDataLoadMem = 32101,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_SetupDataSaveMem = 32102,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_SetupDataCheckSum = 32103,
    /// <summary>メジャーエラー</summary>
    CCVErrorManager_E_TemporaryError = 39999,
    /// <summary>注意報</summary>
    TEST_CAUTION = 9990,
    /// <summary>アラーム</summary>
    TEST_ALARM = 9991,
    /// <summary>警報</summary>
    TEST_ERROR = 9992,
    /// <summary>警報</summary>
    CO2_SUPPLY_FAILURE = 9993,
    /// <summary>アラーム</summary>
    CAMERA_HEATUP = 9994,
    /// <summary>警報</summary>
    ENVIRON_TEMPERATURE_CONTROLLER_IS_OUT_OF_RANGE = 9995,
    /// <summary>警報</summary>
    CAMERA_INTERNAL_ERROR = 9996,
    /// <summary>アラーム</summary>
    TARGET_OBSERVING_FF_SC_FILE_NOT_FOUND = 9997,
    /// <summary>アラーム</summary>
    TARGET_OBSERVING_FF_DC_FILE_NOT_FOUND = 9998,
    /// <summary>アラーム</summary>
    File_CannotFindExperimentFolder = 9999,
    /// <summary>アラーム</summary>
    BUFFER_OVERRUN = 7006,
}
