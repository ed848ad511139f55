// Strongly typed access to Resources.resx: the user-facing texts of the main window (028).
namespace Welbetor.LS.ICM.LocalizeResource.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Welbetor.LS.ICM.LocalizeResource.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AnalysisProtocolView_Title_SaveAnalysisProtocol => ResourceManager.GetString("AnalysisProtocolView_Title_SaveAnalysisProtocol", resourceCulture);

        public static string AnalysisProtocol_LIST_Application => ResourceManager.GetString("AnalysisProtocol_LIST_Application", resourceCulture);

        public static string AnalysisProtocol_LIST_Template => ResourceManager.GetString("AnalysisProtocol_LIST_Template", resourceCulture);

        public static string AnalysisProtocol_LIST_User => ResourceManager.GetString("AnalysisProtocol_LIST_User", resourceCulture);

        public static string COMMON_BTN_Cancel => ResourceManager.GetString("COMMON_BTN_Cancel", resourceCulture);

        public static string COMMON_BTN_Close => ResourceManager.GetString("COMMON_BTN_Close", resourceCulture);

        public static string COMMON_Del_str => ResourceManager.GetString("COMMON_Del_str", resourceCulture);

        public static string COMMON_MSG_Error => ResourceManager.GetString("COMMON_MSG_Error", resourceCulture);

        public static string COMMON_MSG_Information => ResourceManager.GetString("COMMON_MSG_Information", resourceCulture);

        public static string COMMON_MSG_Warning => ResourceManager.GetString("COMMON_MSG_Warning", resourceCulture);

        public static string COMMON_WORD_CQAnalysis => ResourceManager.GetString("COMMON_WORD_CQAnalysis", resourceCulture);

        public static string COMMON_WORD_CellPathfinder => ResourceManager.GetString("COMMON_WORD_CellPathfinder", resourceCulture);

        public static string COMMON_WORD_OnTheFly => ResourceManager.GetString("COMMON_WORD_OnTheFly", resourceCulture);

        public static string COMMON_WORD_Variable => ResourceManager.GetString("COMMON_WORD_Variable", resourceCulture);

        public static string CTRPNL_ImageZstack_SampleSearch => ResourceManager.GetString("CTRPNL_ImageZstack_SampleSearch", resourceCulture);

        public static string CTRPNL_ImageZstack_SampleSearch_Failed_Message => ResourceManager.GetString("CTRPNL_ImageZstack_SampleSearch_Failed_Message", resourceCulture);

        public static string CalibrationStart_CompletedAction => ResourceManager.GetString("CalibrationStart_CompletedAction", resourceCulture);

        public static string CalibrationStart_NotEnoughContrastMSG1 => ResourceManager.GetString("CalibrationStart_NotEnoughContrastMSG1", resourceCulture);

        public static string CalibrationStart_NotEnoughContrastMSG2 => ResourceManager.GetString("CalibrationStart_NotEnoughContrastMSG2", resourceCulture);

        public static string CalibrationStart_completedAction_canceled => ResourceManager.GetString("CalibrationStart_completedAction_canceled", resourceCulture);

        public static string ChannelAcqusition_Caption_FlatField => ResourceManager.GetString("ChannelAcqusition_Caption_FlatField", resourceCulture);

        public static string ChannelAcqusition_DoShutterManagement_Tooltip => ResourceManager.GetString("ChannelAcqusition_DoShutterManagement_Tooltip", resourceCulture);

        public static string ChannelAcqusition_FlatFieldCorrection_ONOFF_ToolTip => ResourceManager.GetString("ChannelAcqusition_FlatFieldCorrection_ONOFF_ToolTip", resourceCulture);

        public static string ChannelAcqusition_GeometricCorrection_ONOFF_ToolTip => ResourceManager.GetString("ChannelAcqusition_GeometricCorrection_ONOFF_ToolTip", resourceCulture);

        public static string ChannelPreset_NoPresetSelected_ToolTip => ResourceManager.GetString("ChannelPreset_NoPresetSelected_ToolTip", resourceCulture);

        public static string ChannelPreset_ThereIsNoPreset_ToolTip => ResourceManager.GetString("ChannelPreset_ThereIsNoPreset_ToolTip", resourceCulture);

        public static string ChannelSettingViewModel_Title_SaveChannelPreset => ResourceManager.GetString("ChannelSettingViewModel_Title_SaveChannelPreset", resourceCulture);

        public static string CorrectLocation_RegisteredPosition_ToolTip => ResourceManager.GetString("CorrectLocation_RegisteredPosition_ToolTip", resourceCulture);

        public static string DIALOG_ALARM_BTN_OutputLog_COMMENTTEXT => ResourceManager.GetString("DIALOG_ALARM_BTN_OutputLog_COMMENTTEXT", resourceCulture);

        public static string DIALOG_ALARM_BTN_OutputLog_ToolTip_AFTER => ResourceManager.GetString("DIALOG_ALARM_BTN_OutputLog_ToolTip_AFTER", resourceCulture);

        public static string DIALOG_ND_Title => ResourceManager.GetString("DIALOG_ND_Title", resourceCulture);

        public static string DIALOG_WaterSupplyMessage_Run => ResourceManager.GetString("DIALOG_WaterSupplyMessage_Run", resourceCulture);

        public static string DIALOG_WaterSupplyMessage_Update => ResourceManager.GetString("DIALOG_WaterSupplyMessage_Update", resourceCulture);

        public static string DIALOG_WaterSupplyMessage_UpdateMSG => ResourceManager.GetString("DIALOG_WaterSupplyMessage_UpdateMSG", resourceCulture);

        public static string DPCParameter_Intensity_Bottom => ResourceManager.GetString("DPCParameter_Intensity_Bottom", resourceCulture);

        public static string DPCParameter_Intensity_Result => ResourceManager.GetString("DPCParameter_Intensity_Result", resourceCulture);

        public static string DPCParameter_Intensity_Top => ResourceManager.GetString("DPCParameter_Intensity_Top", resourceCulture);

        public static string EXEC_CVMessageListDialog_ConvertBack => ResourceManager.GetString("EXEC_CVMessageListDialog_ConvertBack", resourceCulture);

        public static string EXEC_CalibrationStart_CurrentObjectiveLens => ResourceManager.GetString("EXEC_CalibrationStart_CurrentObjectiveLens", resourceCulture);

        public static string EXEC_CalibrationStart_MagnificationOfLens => ResourceManager.GetString("EXEC_CalibrationStart_MagnificationOfLens", resourceCulture);

        public static string EXEC_ChannelPreset_FailedToDeleteFile => ResourceManager.GetString("EXEC_ChannelPreset_FailedToDeleteFile", resourceCulture);

        public static string EXEC_DPCparam_InvalidParam_x => ResourceManager.GetString("EXEC_DPCparam_InvalidParam_x", resourceCulture);

        public static string EXEC_DPCparam_InvalidParam_y => ResourceManager.GetString("EXEC_DPCparam_InvalidParam_y", resourceCulture);

        public static string EXEC_DPCparam_NoImage => ResourceManager.GetString("EXEC_DPCparam_NoImage", resourceCulture);

        public static string EXEC_DecimalPlacesToSmallChange_ConvertBack => ResourceManager.GetString("EXEC_DecimalPlacesToSmallChange_ConvertBack", resourceCulture);

        public static string EXEC_FileNameToBitmapSource_ConvertBack => ResourceManager.GetString("EXEC_FileNameToBitmapSource_ConvertBack", resourceCulture);

        public static string EXEC_LensMaintenanceWindow_ConvertBack => ResourceManager.GetString("EXEC_LensMaintenanceWindow_ConvertBack", resourceCulture);

        public static string EXEC_MessageListView_ConvertBack => ResourceManager.GetString("EXEC_MessageListView_ConvertBack", resourceCulture);

        public static string EXEC_RobotCommand_FailedToExecuteInTargetSearchMode => ResourceManager.GetString("EXEC_RobotCommand_FailedToExecuteInTargetSearchMode", resourceCulture);

        public static string EXEC_RobotCommand_notRecord => ResourceManager.GetString("EXEC_RobotCommand_notRecord", resourceCulture);

        public static string EXEC_RobotCommand_notRecord_Specify => ResourceManager.GetString("EXEC_RobotCommand_notRecord_Specify", resourceCulture);

        public static string EXEC_WellToText_Area_ConvertBack => ResourceManager.GetString("EXEC_WellToText_Area_ConvertBack", resourceCulture);

        public static string EXEC_WellToText_ConvertBack => ResourceManager.GetString("EXEC_WellToText_ConvertBack", resourceCulture);

        public static string EquipmentStatusL_Action_Canceled => ResourceManager.GetString("EquipmentStatusL_Action_Canceled", resourceCulture);

        public static string EquipmentStatusL_Action_Completed => ResourceManager.GetString("EquipmentStatusL_Action_Completed", resourceCulture);

        public static string EquipmentStatusL_Action_Error => ResourceManager.GetString("EquipmentStatusL_Action_Error", resourceCulture);

        public static string EquipmentStatusL_Action_ErrorMSG1 => ResourceManager.GetString("EquipmentStatusL_Action_ErrorMSG1", resourceCulture);

        public static string EquipmentStatusL_Action_ErrorMSG2 => ResourceManager.GetString("EquipmentStatusL_Action_ErrorMSG2", resourceCulture);

        public static string EquipmentStatusL_Action_ErrorMSG3 => ResourceManager.GetString("EquipmentStatusL_Action_ErrorMSG3", resourceCulture);

        public static string Global_DisableFolderDividingByTimePointUsingFastTimelapse => ResourceManager.GetString("Global_DisableFolderDividingByTimePointUsingFastTimelapse", resourceCulture);

        public static string Global_LENS_MAINTENANCE_MSG1 => ResourceManager.GetString("Global_LENS_MAINTENANCE_MSG1", resourceCulture);

        public static string Global_LENS_MAINTENANCE_MSG2 => ResourceManager.GetString("Global_LENS_MAINTENANCE_MSG2", resourceCulture);

        public static string Global_LENS_OIL_SUPPLY_MSG1 => ResourceManager.GetString("Global_LENS_OIL_SUPPLY_MSG1", resourceCulture);

        public static string Global_LENS_OIL_SUPPLY_MSG2 => ResourceManager.GetString("Global_LENS_OIL_SUPPLY_MSG2", resourceCulture);

        public static string Global_NotEnoughDiskFreeToRec => ResourceManager.GetString("Global_NotEnoughDiskFreeToRec", resourceCulture);

        public static string Global_NotEnoughDiskFreeToTimeLap => ResourceManager.GetString("Global_NotEnoughDiskFreeToTimeLap", resourceCulture);

        public static string Global_Processing_time_exceed_from_Timelaps_interval => ResourceManager.GetString("Global_Processing_time_exceed_from_Timelaps_interval", resourceCulture);

        public static string Global_Remaining_time_befor_the_next_timelap => ResourceManager.GetString("Global_Remaining_time_befor_the_next_timelap", resourceCulture);

        public static string Global_Waiting_for_the_next_timelap_until => ResourceManager.GetString("Global_Waiting_for_the_next_timelap_until", resourceCulture);

        public static string ImageZstack_Step_Tooltip_Slices => ResourceManager.GetString("ImageZstack_Step_Tooltip_Slices", resourceCulture);

        public static string ImageZstack_Step_Tooltip_Step => ResourceManager.GetString("ImageZstack_Step_Tooltip_Step", resourceCulture);

        public static string ImageZstack_Step_Tooltip_Unknown => ResourceManager.GetString("ImageZstack_Step_Tooltip_Unknown", resourceCulture);

        public static string LGV_Index_ToolTip => ResourceManager.GetString("LGV_Index_ToolTip", resourceCulture);

        public static string LGV_LegendArea_ToolTip => ResourceManager.GetString("LGV_LegendArea_ToolTip", resourceCulture);

        public static string LGV_LegendItem_ToolTip => ResourceManager.GetString("LGV_LegendItem_ToolTip", resourceCulture);

        public static string LGV_PlotArea_ToolTip => ResourceManager.GetString("LGV_PlotArea_ToolTip", resourceCulture);

        public static string LGV_StripLines_ToolTip => ResourceManager.GetString("LGV_StripLines_ToolTip", resourceCulture);

        public static string LGV_TickMarks_ToolTip => ResourceManager.GetString("LGV_TickMarks_ToolTip", resourceCulture);

        public static string LGV_Title_ToolTip => ResourceManager.GetString("LGV_Title_ToolTip", resourceCulture);

        public static string LGV_X_ToolTip => ResourceManager.GetString("LGV_X_ToolTip", resourceCulture);

        public static string LGV_Y_ToolTip => ResourceManager.GetString("LGV_Y_ToolTip", resourceCulture);

        public static string MAFWS_Index_ToolTip => ResourceManager.GetString("MAFWS_Index_ToolTip", resourceCulture);

        public static string MAFWS_LegendArea_ToolTip => ResourceManager.GetString("MAFWS_LegendArea_ToolTip", resourceCulture);

        public static string MAFWS_LegendItem_ToolTip => ResourceManager.GetString("MAFWS_LegendItem_ToolTip", resourceCulture);

        public static string MAFWS_PlottingArea_ToolTip => ResourceManager.GetString("MAFWS_PlottingArea_ToolTip", resourceCulture);

        public static string MAFWS_StripLines_ToolTip => ResourceManager.GetString("MAFWS_StripLines_ToolTip", resourceCulture);

        public static string MAFWS_TickMarks_ToolTip => ResourceManager.GetString("MAFWS_TickMarks_ToolTip", resourceCulture);

        public static string MAFWS_Title_ToolTip => ResourceManager.GetString("MAFWS_Title_ToolTip", resourceCulture);

        public static string MAFWS_X_ToolTip => ResourceManager.GetString("MAFWS_X_ToolTip", resourceCulture);

        public static string MAFWS_Y_ToolTip => ResourceManager.GetString("MAFWS_Y_ToolTip", resourceCulture);

        public static string MENU_Tool_Color => ResourceManager.GetString("MENU_Tool_Color", resourceCulture);

        public static string MENU_Tool_Delete => ResourceManager.GetString("MENU_Tool_Delete", resourceCulture);

        public static string MENU_Tool_Font => ResourceManager.GetString("MENU_Tool_Font", resourceCulture);

        public static string MENU_Tool_HideMillisecond => ResourceManager.GetString("MENU_Tool_HideMillisecond", resourceCulture);

        public static string MENU_Tool_ShowMillisecond => ResourceManager.GetString("MENU_Tool_ShowMillisecond", resourceCulture);

        public static string MENU_Viewer_SetZRangeBottom => ResourceManager.GetString("MENU_Viewer_SetZRangeBottom", resourceCulture);

        public static string MENU_Viewer_SetZRangeCenter => ResourceManager.GetString("MENU_Viewer_SetZRangeCenter", resourceCulture);

        public static string MENU_Viewer_SetZRangeTop => ResourceManager.GetString("MENU_Viewer_SetZRangeTop", resourceCulture);

        public static string MSG_AnalysisProtocolLoader_DeleteProtocol => ResourceManager.GetString("MSG_AnalysisProtocolLoader_DeleteProtocol", resourceCulture);

        public static string MSG_AnalysisProtocolLoader_DeleteProtocols => ResourceManager.GetString("MSG_AnalysisProtocolLoader_DeleteProtocols", resourceCulture);

        public static string MSG_AnalysisProtocolLoader_ErrorMSG => ResourceManager.GetString("MSG_AnalysisProtocolLoader_ErrorMSG", resourceCulture);

        public static string MSG_AnalysisProtocolView_AlreadyExists => ResourceManager.GetString("MSG_AnalysisProtocolView_AlreadyExists", resourceCulture);

        public static string MSG_AnalysisProtocolView_EditingAnalysisProtocol => ResourceManager.GetString("MSG_AnalysisProtocolView_EditingAnalysisProtocol", resourceCulture);

        public static string MSG_CVPP_cannnotAccessWithCPMSG1 => ResourceManager.GetString("MSG_CVPP_cannnotAccessWithCPMSG1", resourceCulture);

        public static string MSG_CVPP_cannnotAccessWithCPMSG2 => ResourceManager.GetString("MSG_CVPP_cannnotAccessWithCPMSG2", resourceCulture);

        public static string MSG_CalibrationCommand_AffineParam_ChMSG1 => ResourceManager.GetString("MSG_CalibrationCommand_AffineParam_ChMSG1", resourceCulture);

        public static string MSG_CalibrationCommand_AffineParam_ChMSG2 => ResourceManager.GetString("MSG_CalibrationCommand_AffineParam_ChMSG2", resourceCulture);

        public static string MSG_CalibrationCommand_AffineParam_DarkMSG1 => ResourceManager.GetString("MSG_CalibrationCommand_AffineParam_DarkMSG1", resourceCulture);

        public static string MSG_CalibrationCommand_AffineParam_DarkMSG2 => ResourceManager.GetString("MSG_CalibrationCommand_AffineParam_DarkMSG2", resourceCulture);

        public static string MSG_CalibrationCommand_AffineParam_cantUseMSG => ResourceManager.GetString("MSG_CalibrationCommand_AffineParam_cantUseMSG", resourceCulture);

        public static string MSG_CalibrationCommand_DarkFrameMSG1 => ResourceManager.GetString("MSG_CalibrationCommand_DarkFrameMSG1", resourceCulture);

        public static string MSG_CalibrationCommand_DarkFrameMSG2 => ResourceManager.GetString("MSG_CalibrationCommand_DarkFrameMSG2", resourceCulture);

        public static string MSG_CellSearch_CanceldByChCheck => ResourceManager.GetString("MSG_CellSearch_CanceldByChCheck", resourceCulture);

        public static string MSG_CellSearch_CanceldByObjectiveLens => ResourceManager.GetString("MSG_CellSearch_CanceldByObjectiveLens", resourceCulture);

        public static string MSG_CellSearch_Canceled => ResourceManager.GetString("MSG_CellSearch_Canceled", resourceCulture);

        public static string MSG_CellSearch_ChChanged => ResourceManager.GetString("MSG_CellSearch_ChChanged", resourceCulture);

        public static string MSG_CellSearch_Completed => ResourceManager.GetString("MSG_CellSearch_Completed", resourceCulture);

        public static string MSG_CellSearch_ObjectiveLens => ResourceManager.GetString("MSG_CellSearch_ObjectiveLens", resourceCulture);

        public static string MSG_CellSearch_PreparingForCellSearch => ResourceManager.GetString("MSG_CellSearch_PreparingForCellSearch", resourceCulture);

        public static string MSG_ChannelAcqusition_ChannelRec => ResourceManager.GetString("MSG_ChannelAcqusition_ChannelRec", resourceCulture);

        public static string MSG_ChannelAcqusition_ChannelRecMSG => ResourceManager.GetString("MSG_ChannelAcqusition_ChannelRecMSG", resourceCulture);

        public static string MSG_ChannelAcqusition_InformationMSG => ResourceManager.GetString("MSG_ChannelAcqusition_InformationMSG", resourceCulture);

        public static string MSG_ChannelAcqusition_Zslice => ResourceManager.GetString("MSG_ChannelAcqusition_Zslice", resourceCulture);

        public static string MSG_ChannelAcqusition_ZsliceMSG => ResourceManager.GetString("MSG_ChannelAcqusition_ZsliceMSG", resourceCulture);

        public static string MSG_ChannelAcqusition_Zstacking => ResourceManager.GetString("MSG_ChannelAcqusition_Zstacking", resourceCulture);

        public static string MSG_ChannelAcqusition_ZstackingMSG => ResourceManager.GetString("MSG_ChannelAcqusition_ZstackingMSG", resourceCulture);

        public static string MSG_ChannelPreset_DeletePresetFile => ResourceManager.GetString("MSG_ChannelPreset_DeletePresetFile", resourceCulture);

        public static string MSG_ChannelPreset_DeletePresetFileMSG => ResourceManager.GetString("MSG_ChannelPreset_DeletePresetFileMSG", resourceCulture);

        public static string MSG_ChannelSetting_AlreadyExists => ResourceManager.GetString("MSG_ChannelSetting_AlreadyExists", resourceCulture);

        public static string MSG_ChannelSetting_CheckLamp => ResourceManager.GetString("MSG_ChannelSetting_CheckLamp", resourceCulture);

        public static string MSG_ChannelSetting_CheckLaser => ResourceManager.GetString("MSG_ChannelSetting_CheckLaser", resourceCulture);

        public static string MSG_ChannelSetting_WarnImageMethod => ResourceManager.GetString("MSG_ChannelSetting_WarnImageMethod", resourceCulture);

        public static string MSG_ChannelSetting_WarnImageMethodMSG => ResourceManager.GetString("MSG_ChannelSetting_WarnImageMethodMSG", resourceCulture);

        public static string MSG_CommandDefine_APFSettingOrPAError => ResourceManager.GetString("MSG_CommandDefine_APFSettingOrPAError", resourceCulture);

        public static string MSG_CommandDefine_AnalysisProtocolError => ResourceManager.GetString("MSG_CommandDefine_AnalysisProtocolError", resourceCulture);

        public static string MSG_CommandDefine_FastTimelapseLimitError => ResourceManager.GetString("MSG_CommandDefine_FastTimelapseLimitError", resourceCulture);

        public static string MSG_CommandDefine_SaveFolderError => ResourceManager.GetString("MSG_CommandDefine_SaveFolderError", resourceCulture);

        public static string MSG_CommandDefine_ZAnalysisType_WarningMSG1 => ResourceManager.GetString("MSG_CommandDefine_ZAnalysisType_WarningMSG1", resourceCulture);

        public static string MSG_CommandDefine_ZAnalysisType_WarningMSG2 => ResourceManager.GetString("MSG_CommandDefine_ZAnalysisType_WarningMSG2", resourceCulture);

        public static string MSG_Commands_FaliedValidation => ResourceManager.GetString("MSG_Commands_FaliedValidation", resourceCulture);

        public static string MSG_ConnectManager_InitializingError => ResourceManager.GetString("MSG_ConnectManager_InitializingError", resourceCulture);

        public static string MSG_ConnectManager_InitializingErrorMSG => ResourceManager.GetString("MSG_ConnectManager_InitializingErrorMSG", resourceCulture);

        public static string MSG_ConnectManager_InitializingSoftware => ResourceManager.GetString("MSG_ConnectManager_InitializingSoftware", resourceCulture);

        public static string MSG_DeleteConfirmation => ResourceManager.GetString("MSG_DeleteConfirmation", resourceCulture);

        public static string MSG_EquipmentStatusBase_EnvErrorMSG1 => ResourceManager.GetString("MSG_EquipmentStatusBase_EnvErrorMSG1", resourceCulture);

        public static string MSG_EquipmentStatusBase_EnvErrorMSG2 => ResourceManager.GetString("MSG_EquipmentStatusBase_EnvErrorMSG2", resourceCulture);

        public static string MSG_EquipmentStatusBase_EnvErrorMSG3 => ResourceManager.GetString("MSG_EquipmentStatusBase_EnvErrorMSG3", resourceCulture);

        public static string MSG_EquipmentStatusBase_EnvWarnMSG1 => ResourceManager.GetString("MSG_EquipmentStatusBase_EnvWarnMSG1", resourceCulture);

        public static string MSG_EquipmentStatusBase_EnvWarnMSG2 => ResourceManager.GetString("MSG_EquipmentStatusBase_EnvWarnMSG2", resourceCulture);

        public static string MSG_EquipmentStatusBase_EnvWarnMSG3 => ResourceManager.GetString("MSG_EquipmentStatusBase_EnvWarnMSG3", resourceCulture);

        public static string MSG_EquipmentStatusBase_PumpOut => ResourceManager.GetString("MSG_EquipmentStatusBase_PumpOut", resourceCulture);

        public static string MSG_EquipmentStatusBase_PumpOutMSG => ResourceManager.GetString("MSG_EquipmentStatusBase_PumpOutMSG", resourceCulture);

        public static string MSG_EquipmentStatusBase_PumpOutMSG_2 => ResourceManager.GetString("MSG_EquipmentStatusBase_PumpOutMSG_2", resourceCulture);

        public static string MSG_EquipmentStatusH_FilterReplace => ResourceManager.GetString("MSG_EquipmentStatusH_FilterReplace", resourceCulture);

        public static string MSG_EquipmentStatusH_FilterReplaceMSG1 => ResourceManager.GetString("MSG_EquipmentStatusH_FilterReplaceMSG1", resourceCulture);

        public static string MSG_EquipmentStatusH_FilterReplaceMSG2 => ResourceManager.GetString("MSG_EquipmentStatusH_FilterReplaceMSG2", resourceCulture);

        public static string MSG_EquipmentStatusH_FilterReplaceMSG3 => ResourceManager.GetString("MSG_EquipmentStatusH_FilterReplaceMSG3", resourceCulture);

        public static string MSG_EquipmentStatusH_FilterReplaceMSG4 => ResourceManager.GetString("MSG_EquipmentStatusH_FilterReplaceMSG4", resourceCulture);

        public static string MSG_EquipmentStatusH_FilterReplaceMSG5 => ResourceManager.GetString("MSG_EquipmentStatusH_FilterReplaceMSG5", resourceCulture);

        public static string MSG_EquipmentStatusH_FilterReplaceMSG6 => ResourceManager.GetString("MSG_EquipmentStatusH_FilterReplaceMSG6", resourceCulture);

        public static string MSG_EquipmentStatusL_Calibration => ResourceManager.GetString("MSG_EquipmentStatusL_Calibration", resourceCulture);

        public static string MSG_EquipmentStatusL_CalibrationContinueMSG => ResourceManager.GetString("MSG_EquipmentStatusL_CalibrationContinueMSG", resourceCulture);

        public static string MSG_EquipmentStatusL_CalibrationMSG => ResourceManager.GetString("MSG_EquipmentStatusL_CalibrationMSG", resourceCulture);

        public static string MSG_EquipmentStatusL_Preparing => ResourceManager.GetString("MSG_EquipmentStatusL_Preparing", resourceCulture);

        public static string MSG_EquipmentStatusL_Waiting => ResourceManager.GetString("MSG_EquipmentStatusL_Waiting", resourceCulture);

        public static string MSG_EquipmentStatusO_PleaseWait => ResourceManager.GetString("MSG_EquipmentStatusO_PleaseWait", resourceCulture);

        public static string MSG_EquipmentStatusS_SetXYSpeed => ResourceManager.GetString("MSG_EquipmentStatusS_SetXYSpeed", resourceCulture);

        public static string MSG_EquipmentStatus_DoorMSG1 => ResourceManager.GetString("MSG_EquipmentStatus_DoorMSG1", resourceCulture);

        public static string MSG_EquipmentStatus_DoorMSG2 => ResourceManager.GetString("MSG_EquipmentStatus_DoorMSG2", resourceCulture);

        public static string MSG_EquipmentStatus_NotCompletedMSG1 => ResourceManager.GetString("MSG_EquipmentStatus_NotCompletedMSG1", resourceCulture);

        public static string MSG_EquipmentStatus_NotCompletedMSG2 => ResourceManager.GetString("MSG_EquipmentStatus_NotCompletedMSG2", resourceCulture);

        public static string MSG_EquipmentStatus_TempWarnMSG1 => ResourceManager.GetString("MSG_EquipmentStatus_TempWarnMSG1", resourceCulture);

        public static string MSG_EquipmentStatus_TempWarnMSG2 => ResourceManager.GetString("MSG_EquipmentStatus_TempWarnMSG2", resourceCulture);

        public static string MSG_EquipmentStatus_TempWarnMSG3 => ResourceManager.GetString("MSG_EquipmentStatus_TempWarnMSG3", resourceCulture);

        public static string MSG_EquipmentStatus_TempWarning => ResourceManager.GetString("MSG_EquipmentStatus_TempWarning", resourceCulture);

        public static string MSG_LiveView_CellSamplingPosition_WarningMSG1 => ResourceManager.GetString("MSG_LiveView_CellSamplingPosition_WarningMSG1", resourceCulture);

        public static string MSG_LiveView_CellSamplingPosition_WarningMSG2 => ResourceManager.GetString("MSG_LiveView_CellSamplingPosition_WarningMSG2", resourceCulture);

        public static string MSG_LiveView_CellSamplingPosition_WarningMSG3 => ResourceManager.GetString("MSG_LiveView_CellSamplingPosition_WarningMSG3", resourceCulture);

        public static string MSG_LoadAnalysisSetting_WarningMSG1 => ResourceManager.GetString("MSG_LoadAnalysisSetting_WarningMSG1", resourceCulture);

        public static string MSG_LoadAnalysisSetting_WarningMSG2 => ResourceManager.GetString("MSG_LoadAnalysisSetting_WarningMSG2", resourceCulture);

        public static string MSG_LoadMeasurementSetting_ImportError => ResourceManager.GetString("MSG_LoadMeasurementSetting_ImportError", resourceCulture);

        public static string MSG_LoadMeasurementSetting_ImportErrorMSG => ResourceManager.GetString("MSG_LoadMeasurementSetting_ImportErrorMSG", resourceCulture);

        public static string MSG_LoadMeasurementSetting_ImportError_CamKeysMSG1 => ResourceManager.GetString("MSG_LoadMeasurementSetting_ImportError_CamKeysMSG1", resourceCulture);

        public static string MSG_LoadMeasurementSetting_ImportError_CamKeysMSG2 => ResourceManager.GetString("MSG_LoadMeasurementSetting_ImportError_CamKeysMSG2", resourceCulture);

        public static string MSG_LoadMeasurementSetting_ImportError_LensMSG => ResourceManager.GetString("MSG_LoadMeasurementSetting_ImportError_LensMSG", resourceCulture);

        public static string MSG_LoadMeasurementSetting_Information_FieldMSG1 => ResourceManager.GetString("MSG_LoadMeasurementSetting_Information_FieldMSG1", resourceCulture);

        public static string MSG_LoadMeasurementSetting_Information_FieldMSG2 => ResourceManager.GetString("MSG_LoadMeasurementSetting_Information_FieldMSG2", resourceCulture);

        public static string MSG_LoadMeasurementSetting_Information_StitchMSG => ResourceManager.GetString("MSG_LoadMeasurementSetting_Information_StitchMSG", resourceCulture);

        public static string MSG_LoadMeasurementSetting_NowLoading => ResourceManager.GetString("MSG_LoadMeasurementSetting_NowLoading", resourceCulture);

        public static string MSG_MENU_TipDetectMSG1 => ResourceManager.GetString("MSG_MENU_TipDetectMSG1", resourceCulture);

        public static string MSG_MENU_TipDetectMSG2 => ResourceManager.GetString("MSG_MENU_TipDetectMSG2", resourceCulture);

        public static string MSG_MENU_TipDetectMSG3 => ResourceManager.GetString("MSG_MENU_TipDetectMSG3", resourceCulture);

        public static string MSG_MENU_TipDetectMSG4 => ResourceManager.GetString("MSG_MENU_TipDetectMSG4", resourceCulture);

        public static string MSG_MainCommands2_NowCleaning => ResourceManager.GetString("MSG_MainCommands2_NowCleaning", resourceCulture);

        public static string MSG_MeasurementExp_ImageFileBroken => ResourceManager.GetString("MSG_MeasurementExp_ImageFileBroken", resourceCulture);

        public static string MSG_MeasurementExp_ImageFileBrokenMSG1 => ResourceManager.GetString("MSG_MeasurementExp_ImageFileBrokenMSG1", resourceCulture);

        public static string MSG_MeasurementExp_ImageFileBrokenMSG2 => ResourceManager.GetString("MSG_MeasurementExp_ImageFileBrokenMSG2", resourceCulture);

        public static string MSG_MeasurementList_CheckVer => ResourceManager.GetString("MSG_MeasurementList_CheckVer", resourceCulture);

        public static string MSG_MeasurementList_Convert => ResourceManager.GetString("MSG_MeasurementList_Convert", resourceCulture);

        public static string MSG_MeasurementList_ConvertMA1 => ResourceManager.GetString("MSG_MeasurementList_ConvertMA1", resourceCulture);

        public static string MSG_MeasurementList_ConvertMSG1 => ResourceManager.GetString("MSG_MeasurementList_ConvertMSG1", resourceCulture);

        public static string MSG_MeasurementList_ConvertMSG2 => ResourceManager.GetString("MSG_MeasurementList_ConvertMSG2", resourceCulture);

        public static string MSG_MeasurementList_ConverttoTile => ResourceManager.GetString("MSG_MeasurementList_ConverttoTile", resourceCulture);

        public static string MSG_MeasurementList_ConverttoTileMSG1 => ResourceManager.GetString("MSG_MeasurementList_ConverttoTileMSG1", resourceCulture);

        public static string MSG_MeasurementList_ConverttoTileMSG2 => ResourceManager.GetString("MSG_MeasurementList_ConverttoTileMSG2", resourceCulture);

        public static string MSG_MeasurementList_Error_OpenAnalysis => ResourceManager.GetString("MSG_MeasurementList_Error_OpenAnalysis", resourceCulture);

        public static string MSG_MeasurementList_Error_OpenMeasurement => ResourceManager.GetString("MSG_MeasurementList_Error_OpenMeasurement", resourceCulture);

        public static string MSG_MeasurementList_Error_Selected => ResourceManager.GetString("MSG_MeasurementList_Error_Selected", resourceCulture);

        public static string MSG_MeasurementList_ExportCustom => ResourceManager.GetString("MSG_MeasurementList_ExportCustom", resourceCulture);

        public static string MSG_MeasurementList_ExportMeasurement => ResourceManager.GetString("MSG_MeasurementList_ExportMeasurement", resourceCulture);

        public static string MSG_MeasurementList_ExportMeasurementMSG => ResourceManager.GetString("MSG_MeasurementList_ExportMeasurementMSG", resourceCulture);

        public static string MSG_MeasurementList_ExportTo => ResourceManager.GetString("MSG_MeasurementList_ExportTo", resourceCulture);

        public static string MSG_MeasurementList_ExportToMSG => ResourceManager.GetString("MSG_MeasurementList_ExportToMSG", resourceCulture);

        public static string MSG_MeasurementList_FillZstack => ResourceManager.GetString("MSG_MeasurementList_FillZstack", resourceCulture);

        public static string MSG_MeasurementList_FillZstackAll => ResourceManager.GetString("MSG_MeasurementList_FillZstackAll", resourceCulture);

        public static string MSG_MeasurementList_FillZstackAllMSG1 => ResourceManager.GetString("MSG_MeasurementList_FillZstackAllMSG1", resourceCulture);

        public static string MSG_MeasurementList_FillZstackAllMSG2a => ResourceManager.GetString("MSG_MeasurementList_FillZstackAllMSG2a", resourceCulture);

        public static string MSG_MeasurementList_FillZstackAllMSG2b => ResourceManager.GetString("MSG_MeasurementList_FillZstackAllMSG2b", resourceCulture);

        public static string MSG_MeasurementList_FreeSpace => ResourceManager.GetString("MSG_MeasurementList_FreeSpace", resourceCulture);

        public static string MSG_MeasurementList_FreeSpaceMSG1 => ResourceManager.GetString("MSG_MeasurementList_FreeSpaceMSG1", resourceCulture);

        public static string MSG_MeasurementList_FreeSpaceMSG2 => ResourceManager.GetString("MSG_MeasurementList_FreeSpaceMSG2", resourceCulture);

        public static string MSG_MeasurementList_cannnotConvertMSG2 => ResourceManager.GetString("MSG_MeasurementList_cannnotConvertMSG2", resourceCulture);

        public static string MSG_MeasurementViewModel_ChangingLens => ResourceManager.GetString("MSG_MeasurementViewModel_ChangingLens", resourceCulture);

        public static string MSG_ProtocolLoad_AlreadyExists => ResourceManager.GetString("MSG_ProtocolLoad_AlreadyExists", resourceCulture);

        public static string MSG_ROBOT_Error => ResourceManager.GetString("MSG_ROBOT_Error", resourceCulture);

        public static string MSG_SampleContainerInfo_CurrentModeErrorMSG1 => ResourceManager.GetString("MSG_SampleContainerInfo_CurrentModeErrorMSG1", resourceCulture);

        public static string MSG_SampleContainerInfo_CurrentModeErrorMSG2 => ResourceManager.GetString("MSG_SampleContainerInfo_CurrentModeErrorMSG2", resourceCulture);

        public static string MSG_SampleContainerInfo_CurrentModeErrorMSG3 => ResourceManager.GetString("MSG_SampleContainerInfo_CurrentModeErrorMSG3", resourceCulture);

        public static string MSG_SampleContainerInfo_SaveAs => ResourceManager.GetString("MSG_SampleContainerInfo_SaveAs", resourceCulture);

        public static string MSG_SampleContainerInfo_SaveAsMSG => ResourceManager.GetString("MSG_SampleContainerInfo_SaveAsMSG", resourceCulture);

        public static string MSG_SaveAnalysis_Error1 => ResourceManager.GetString("MSG_SaveAnalysis_Error1", resourceCulture);

        public static string MSG_SaveAnalysis_Error1MSG => ResourceManager.GetString("MSG_SaveAnalysis_Error1MSG", resourceCulture);

        public static string MSG_SaveContrast_Error2 => ResourceManager.GetString("MSG_SaveContrast_Error2", resourceCulture);

        public static string MSG_SaveContrast_Error2MSG => ResourceManager.GetString("MSG_SaveContrast_Error2MSG", resourceCulture);

        public static string MSG_SelectAnalysisProtocol => ResourceManager.GetString("MSG_SelectAnalysisProtocol", resourceCulture);

        public static string MSG_SelectAnalysisProtocolMSG => ResourceManager.GetString("MSG_SelectAnalysisProtocolMSG", resourceCulture);

        public static string MSG_SelectDestinationFolder => ResourceManager.GetString("MSG_SelectDestinationFolder", resourceCulture);

        public static string MSG_SelectLogFile => ResourceManager.GetString("MSG_SelectLogFile", resourceCulture);

        public static string MSG_SelectLogFileMSG => ResourceManager.GetString("MSG_SelectLogFileMSG", resourceCulture);

        public static string MSG_SelectMeasurementFolder => ResourceManager.GetString("MSG_SelectMeasurementFolder", resourceCulture);

        public static string MSG_StageCenterAdjust_ObjectiveLens => ResourceManager.GetString("MSG_StageCenterAdjust_ObjectiveLens", resourceCulture);

        public static string MSG_StageCenterAdjust_ObjectiveLensMSG => ResourceManager.GetString("MSG_StageCenterAdjust_ObjectiveLensMSG", resourceCulture);

        public static string MSG_SwitchMAINT_InfomationMSG => ResourceManager.GetString("MSG_SwitchMAINT_InfomationMSG", resourceCulture);

        public static string MSG_TextBox_ErrorMSG => ResourceManager.GetString("MSG_TextBox_ErrorMSG", resourceCulture);

        public static string MSG_ViewerMode3_Error1 => ResourceManager.GetString("MSG_ViewerMode3_Error1", resourceCulture);

        public static string MSG_ViewerMode3_Exception => ResourceManager.GetString("MSG_ViewerMode3_Exception", resourceCulture);

        public static string MSG_ViewerMode3_MakeMovie => ResourceManager.GetString("MSG_ViewerMode3_MakeMovie", resourceCulture);

        public static string MSG_ViewerMode3_MakeMovieErrorMSG => ResourceManager.GetString("MSG_ViewerMode3_MakeMovieErrorMSG", resourceCulture);

        public static string MSG_ViewerMode3_MakeMovieMSG_Canceled => ResourceManager.GetString("MSG_ViewerMode3_MakeMovieMSG_Canceled", resourceCulture);

        public static string MSG_ViewerMode3_MakeMovieMSG_Created => ResourceManager.GetString("MSG_ViewerMode3_MakeMovieMSG_Created", resourceCulture);

        public static string MSG_ViewerMode3_PlayStopErrorMSG => ResourceManager.GetString("MSG_ViewerMode3_PlayStopErrorMSG", resourceCulture);

        public static string MSG_WellTable_ErrorMSG => ResourceManager.GetString("MSG_WellTable_ErrorMSG", resourceCulture);

        public static string MeasurementList_isOpenDataMSG1 => ResourceManager.GetString("MeasurementList_isOpenDataMSG1", resourceCulture);

        public static string MeasurementList_isOpenDataMSG2 => ResourceManager.GetString("MeasurementList_isOpenDataMSG2", resourceCulture);

        public static string MeasurementList_isOpenDataMSG3 => ResourceManager.GetString("MeasurementList_isOpenDataMSG3", resourceCulture);

        public static string ObjectLinkSettingNode_Description_Method => ResourceManager.GetString("ObjectLinkSettingNode_Description_Method", resourceCulture);

        public static string ObjectLinkSettingNode_Description_Name => ResourceManager.GetString("ObjectLinkSettingNode_Description_Name", resourceCulture);

        public static string ObjectLinkSettingNode_Description_Relation => ResourceManager.GetString("ObjectLinkSettingNode_Description_Relation", resourceCulture);

        public static string ObjectLinkSettingNode_Description_Target => ResourceManager.GetString("ObjectLinkSettingNode_Description_Target", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_AvailableAnalysisProtocolNotSet => ResourceManager.GetString("TARGETSEARCH_VALIDATION_AvailableAnalysisProtocolNotSet", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_InvalidPlateID => ResourceManager.GetString("TARGETSEARCH_VALIDATION_InvalidPlateID", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_LensNotFound => ResourceManager.GetString("TARGETSEARCH_VALIDATION_LensNotFound", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_MeasurementProtocolNotFound => ResourceManager.GetString("TARGETSEARCH_VALIDATION_MeasurementProtocolNotFound", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_Prohibited3DRangeAnalysis => ResourceManager.GetString("TARGETSEARCH_VALIDATION_Prohibited3DRangeAnalysis", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_ProhibitedFastTimepoint => ResourceManager.GetString("TARGETSEARCH_VALIDATION_ProhibitedFastTimepoint", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_ProhibitedImageAF => ResourceManager.GetString("TARGETSEARCH_VALIDATION_ProhibitedImageAF", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_ProhibitedMultiTimepoint => ResourceManager.GetString("TARGETSEARCH_VALIDATION_ProhibitedMultiTimepoint", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_RequiredFeatureNotSet => ResourceManager.GetString("TARGETSEARCH_VALIDATION_RequiredFeatureNotSet", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_TooManyCellPathfinderAnalysis => ResourceManager.GetString("TARGETSEARCH_VALIDATION_TooManyCellPathfinderAnalysis", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_WaterToDryLens => ResourceManager.GetString("TARGETSEARCH_VALIDATION_WaterToDryLens", resourceCulture);

        public static string TARGETSEARCH_VALIDATION_ZRangeMustBeGreaterThanZero => ResourceManager.GetString("TARGETSEARCH_VALIDATION_ZRangeMustBeGreaterThanZero", resourceCulture);

        public static string WaterImmersionLensCleanUp_Title => ResourceManager.GetString("WaterImmersionLensCleanUp_Title", resourceCulture);

        public static string WaterImmersionLensWaterSupply_Title => ResourceManager.GetString("WaterImmersionLensWaterSupply_Title", resourceCulture);
    }
}
