/*
 * Builds and saves the reply table for an emulated instrument that answers text commands such as
 * "ST_MOVE,1" or "TC_CURRTEMP,2". Each CmdResAct pairs a match string with a canned reply in
 * ResStr. Where the reply depends on state, it also holds an ActWrite or ActQuery delegate that
 * reads or changes the shared ICMEmurateParamsViewModel; the delegate receives the split
 * parameters and the entry itself, and returns whether the command succeeded. AddCommands and its
 * helpers append entries to one list, hand it to RegisterCommands, then fill in default attachment
 * and laser settings. LoadEmuCommands reads saved parameters from the user setting folder,
 * rebuilds the list in code and copies back the saved reply text, error code and error flag by
 * match string; SaveEmuCommands writes the parameters back to the same folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.LS.ICM.Util;
using D = Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication {
    /// <summary>
    /// Holds no state of its own: every member is static and works on the ICMEmurateParamsViewModel
    /// passed in or loaded.
    /// </summary>
    public class ICMEmuCommandsMaker {
        /// <summary>
        /// Entries are only collected here and are handed over in one RegisterCommands call near
        /// the end. The delegates read emurateParams when a command arrives, not when they are
        /// built, so the defaults assigned after registration are what they see.
        /// </summary>
        private static void AddCommands(ICMEmurateParamsViewModel emurateParams)
        {
            List<CmdResAct> cmdResActList = new List<CmdResAct>();

            //
            // Get Software or hardware version, S/N
            //

            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_VER,1", ResStr = "0.90.01" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_SN,1", ResStr = "0001" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_PRODUCTID,1", ResStr = "ICM_Emulator" }); //backEnd
            // DateTime.Now is read once, when AddCommands runs, so every build-time reply shows
            // the load time unless a saved ResStr for the same match string replaces it in
            // LoadEmuCommands.
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_BUILDTIME,1", ResStr = DateTime.Now.ToString() }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_VER,1", ResStr = "0.90.01" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_VER,2", ResStr = "0.90.01" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "UB_VER,1", ResStr = "0.90.01" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "UB_BUILDTIME,1", ResStr = DateTime.Now.ToString() }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "GM_VER,1", ResStr = "0.90.01" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "GM_BUILDTIME,1", ResStr = DateTime.Now.ToString() }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "ZM_VER,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "LC_VER,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "TSH_VER,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "FW_VER,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "CD_VER,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_VER,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "FW_POS,1", ResStr = "1" }); //backEnd

            cmdResActList.Add(new CmdResAct() { MatchStr = "ZM_POS,1", ResStr = "2" }); //backEnd
            // In the delegates prms[1] holds the channel and prms[2] onward hold the values. The
            // move is applied even when ReturnsError is set; only the return value turns false, so
            // the emulated Z position still changes on a forced error.
            cmdResActList.Add(new CmdResAct()
            {
                MatchStr = "ZM_MOVE,1",
                ResStr = "2",
                ActWrite = (prms, it) => { emurateParams.ZMMove(prms[2]); return !it.ReturnsError; },
                ActQuery = (prms, it) => { it.ResStr = emurateParams.ZPosition_pulse.ToString(); return !it.ReturnsError; }
            });
            // Relative move: ZMMoveRel gets the offset, and a query reports the resulting absolute
            // ZPosition_pulse, not the offset.
            cmdResActList.Add(new CmdResAct()
            {
                MatchStr = "ZM_MOVE+,1",
                ResStr = "2",
                ActWrite = (prms, it) => { emurateParams.ZMMoveRel(prms[2]); return !it.ReturnsError; },
                ActQuery = (prms, it) => { it.ResStr = emurateParams.ZPosition_pulse.ToString(); ; return !it.ReturnsError; }
            });

            // The same pulse values as the default X and Y replies of the ST_MOVE entries below.
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_MOTORPOSPULSE,1", ResStr = "630000" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_MOTORPOSPULSE,2", ResStr = "490000" }); //backEnd

            // Both axes at once: prms[2] is X and prms[3] is Y, stored as strings without parsing,
            // and a query joins them, so a write of 1000 and 2000 reads back "1000,2000".
            // StagePositionStrX and StagePositionStrY are shared with the single-axis ST_MOVE,1
            // and ST_MOVE,2 entries.
            cmdResActList.Add(new CmdResAct()
            {
                MatchStr = "ST_MOVE,0",
                ResStr = "630000,490000",
                ErrCode = "30108",
                ActWrite = (prms, it) => { emurateParams.StagePositionStrX = prms[2]; emurateParams.StagePositionStrY = prms[3]; return !it.ReturnsError; },
                ActQuery = (prms, it) => { it.ResStr = emurateParams.StagePositionStrX + "," + emurateParams.StagePositionStrY; return !it.ReturnsError; }
            });
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_TEHCHINGPOS,0", ResStr = "3,1" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_POS,1", ResStr = "2" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,1", ResStr = "195000" }); //backend
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,2", ResStr = "195000" }); //backend
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,3", ResStr = "195000" }); //backend
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,4", ResStr = "195000" }); //backend
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,5", ResStr = "195000" }); //backend
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,6", ResStr = "195000" }); //backend
            // Single-axis X move; unlike the write, its query returns true even when ReturnsError
            // is set.
            cmdResActList.Add(new CmdResAct()
            {
                MatchStr = "ST_MOVE,1",
                ResStr = "630000",
                ActWrite = (prms, it) => { emurateParams.StagePositionStrX = prms[2]; return !it.ReturnsError; },
                ActQuery = (prms, it) => { it.ResStr = emurateParams.StagePositionStrX; return true; }
            });
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_SPEED,1", ResStr = "1" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_TEHCHINGPOS,1", ResStr = "3" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_POS,2", ResStr = "3" });
            // Single-axis Y move, sharing StagePositionStrY with the ST_MOVE,0 reply.
            cmdResActList.Add(new CmdResAct()
            {
                MatchStr = "ST_MOVE,2",
                ResStr = "490000",
                ActWrite = (prms, it) => { emurateParams.StagePositionStrY = prms[2]; return !it.ReturnsError; },
                ActQuery = (prms, it) => { it.ResStr = emurateParams.StagePositionStrY; return true; }
            });
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_SPEED,2", ResStr = "4" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_TEHCHINGPOS,2", ResStr = "1" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_SPEED,0", ResStr = "3,3" });

            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_SH,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_POWER,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_SH,2", ResStr = "0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_POWER,2", ResStr = "2" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_SH,3", ResStr = "0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_POWER,3", ResStr = "2" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_SH,4", ResStr = "0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_POWER,4", ResStr = "2" }); //backEnd

            cmdResActList.Add(new CmdResAct() { MatchStr = "CSU_MS,1", ResStr = "1800" }); //backEnd

            // Inserts the per-channel laser entries for channels 1 to 4 at this point in the list.
            AddLaserStateCommands(emurateParams, cmdResActList);

            // Int32.Parse throws a FormatException on a non-numeric position, leaving
            // MSRevolverPos unchanged; the query reports MSRevolverPos regardless of ReturnsError.
            cmdResActList.Add(new CmdResAct()
            {
                MatchStr = "LC_POS,1",
                ResStr = "2",
                ErrCode = "",
                ActWrite = (prms, it) => { emurateParams.MSRevolverPos = Int32.Parse(prms[2]); return !it.ReturnsError; },
                ActQuery = (prms, it) => { it.ResStr = emurateParams.MSRevolverPos.ToString(); return true; }
            });

            cmdResActList.Add(new CmdResAct() { MatchStr = "LC_MOVE,1", ResStr = "6" }); //backEnd

            cmdResActList.Add(new CmdResAct() { MatchStr = "LC_SPEED,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "LC_SENSOR,1", ResStr = "0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "LC_COFF,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "AF_REV,1", ResStr = "2" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "AF_SH,1", ResStr = "0" }); //backEnd

            cmdResActList.Add(new CmdResAct()
            {
                MatchStr = "AF_GETRESULT,1",
                ResStr = "210000",
                ActQuery = (prms, it) => {
                    // TryParse leaves 0 when prms[2] is not a number, so a malformed id queries
                    // list 0. The peak comes from the GetAFPeakPosition delegate and is recorded
                    // through AddAFPos before being returned, e.g. id "3" giving 215000 stores (3,
                    // 215000) and replies "215000".
                    var pos_list_id = 0;
                    Int32.TryParse(prms[2], out pos_list_id);
                    int p = emurateParams.GetAFPeakPosition.Invoke(pos_list_id);
                    emurateParams.AddAFPos(pos_list_id, p);
                    it.ResStr = p.ToString();
                    return !it.ReturnsError;
                }
            });
            cmdResActList.Add(new CmdResAct()
            {
                MatchStr = "AF_GETRESULTI,1",
                ResStr = "210000",
                ActQuery = (prms, it) => {
                    // Same flow as AF_GETRESULT, but for the peak intensity, which is recorded
                    // through AddAFInt.
                    var pos_list_id = 0;
                    Int32.TryParse(prms[2], out pos_list_id);
                    int i = emurateParams.GetAFPeakIntensity.Invoke(pos_list_id);
                    emurateParams.AddAFInt(pos_list_id, i);
                    it.ResStr = i.ToString();
                    return !it.ReturnsError;
                }
            });

            AddATCommands(emurateParams, cmdResActList);

            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_LASERTYPE,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_LASERTYPE,2", ResStr = "2" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_LASERTYPE,3", ResStr = "3" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_LASERTYPE,4", ResStr = "4" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_CHECK,1", ResStr = "ALARM:0,STABLE:1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_CHECK,2", ResStr = "ALARM:0,STABLE:1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_CHECK,3", ResStr = "ALARM:0,STABLE:1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "BC_CHECK,4", ResStr = "ALARM:0,STABLE:1" }); //backEnd
            // The static "0" is always replaced: "2" while IsDoorOpened is set, otherwise "1".
            cmdResActList.Add(new CmdResAct(){
                MatchStr = "ST_POS,0",
                ResStr = "0",
                ActQuery = (prms, it) => { it.ResStr = emurateParams.IsDoorOpened ? "2" : "1"; return true; }
            });
            cmdResActList.Add(new CmdResAct(){
                MatchStr = "SYS_INTERLOCK,1",
                ResStr = "0",
                ActQuery = (prms, it) => { 
                    it.ResStr = emurateParams.IsInterlocked ? "1" : "0"; 
                    return true;
                }
            });
            cmdResActList.Add(new CmdResAct(){ 
                MatchStr = "SYS_DOOROPEN,1",
                ActWrite = (prms, it) => {
                    // Each write toggles the door instead of setting it from a parameter, so two
                    // writes bring it back to its starting state.
                    emurateParams.IsDoorOpened = !emurateParams.IsDoorOpened;
                    // Opening blocks the calling thread for 1.5 s with Thread.Sleep; closing
                    // returns at once.
                    if (emurateParams.IsDoorOpened) {
                        //開く場合はwaitを入れる
                        Thread.Sleep(1500);
                        //閉じる場合はdelayを入れない
                    }
                    return true;
                },
                ResStr = "0"
            });
            cmdResActList.Add(new CmdResAct() { MatchStr = "CD_POS,1", ResStr = "1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_SISN,1", ResStr = "ABCDEFG" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "AF_GETBUFLEN,1", ResStr = "2000" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "AF_GETBUFSTART,1", ResStr = "240000" }); //backEnd
            cmdResActList.Add(new CmdResAct()
            {
                MatchStr = "AF_GETBUF,1",
                ActQuery = (prms, it) => {
                    // The reply is the id's remainder by 1000, e.g. "12345" gives "345" and a
                    // non-numeric id gives "0"; the C# remainder keeps the sign, so "-1500" gives
                    // "-500".
                    var pos_list_id = 0;
                    Int32.TryParse(prms[2], out pos_list_id);
                    var result = (pos_list_id % 1000);
                    it.ResStr = result.ToString();
                    return !it.ReturnsError;
                }
            });
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_CURRTEMP,1", ResStr = "27.0,0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_CURRTEMP,2", ResStr = "25.0,0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "UB_CURRTEMP,1", ResStr = "26.0,0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_ALMTEMP,1", ResStr = "45.0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_ALMTEMP,2", ResStr = "46.0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_ALMTEMP,3", ResStr = "47.0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_ALMTEMP,4", ResStr = "48.0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_ALMTEMP,5", ResStr = "49.0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_ALMTEMP,6", ResStr = "50.0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_ALMTEMP,7", ResStr = "51.0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_ALMTEMP,8", ResStr = "52.0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_SENSOR,1", ResStr = "OR:0,S:1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "ST_SENSOR,2", ResStr = "OR:0,S:1" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "AT_SENSOR,1", ResStr = "OR:0" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "CB_CO2,1", ResStr = "5.05" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "CB_O2,1", ResStr = "5.64" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "CB_RH,1", ResStr = "35.39" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "CB_TEMP,1", ResStr = "24.02" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "CB_TP,1", ResStr = "23.42" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "CB_TP,2", ResStr = "22.91" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "CB_TP,3", ResStr = "23.48" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "CB_TP,4", ResStr = "23.30" }); //backEnd
            cmdResActList.Add(new CmdResAct() { MatchStr = "CB_TP,5", ResStr = "23.48" }); //backEnd
            // Adds one TC_CURRTEMP entry per thermo sensor, plus the SSR control entries those
            // entries read.
            AddTCCommands(emurateParams, cmdResActList);
            cmdResActList.Add(new CmdResAct() { MatchStr = "SYS_INT,1", ResStr = "0" }); //BackEnd


            AddCQGASMXCommands(emurateParams, cmdResActList);

            // Every helper has appended its part by now, so this call receives the complete list.
            emurateParams.RegisterCommands(cmdResActList);

            // These checks fill only values that are still null, so values already set, such as
            // those in a loaded file, are kept.
            if (emurateParams.AttachmentTypes == null) {
                //アタッチメントのデフォルト設定をする
                emurateParams.AttachmentTypes = ICMEmurateParams.GenDefAttachmentTypes();
            }
            if (emurateParams.AdditionalAttachmentTypes == null) {
                //デフォルトの付加アタッチメント無し設定をする
                emurateParams.AdditionalAttachmentTypes = ICMEmurateParams.GenDefAdditionalAttachmentTypes();
            }
            if (emurateParams.LaserState == null)
            {
                //レーザー深度エミュレータのデフォルト設定をする
                emurateParams.LaserState = ICMEmurateParams.GenDefLaserStates();
            }
        }

        /// <summary>
        /// Both attachment queries follow one pattern: with ReturnsError set, the reply text itself
        /// becomes "32101" and the query returns false; otherwise an unloaded attachment gives a
        /// fixed placeholder and a loaded one gives its type number.
        /// </summary>
        private static void AddATCommands(ICMEmurateParamsViewModel emurateParams, List<CmdResAct> cmdResActList) {
            //AT_TYPE
            cmdResActList.Add(new CmdResAct() {
                MatchStr = "AT_TYPE,1",
                ActQuery = (prms, it) => {
                    string status = string.Empty;
                    bool result = false;
                    if (it.ReturnsError) {
                        status = "32101";
                        result = false;
                    } else if (emurateParams.IsAttachmentUnloaded) {
                        status = "1";
                        result = true;
                    } else {
                        status = emurateParams.AttachmentTypeNum.ToString();
                        result = true;
                    }
                    it.ResStr = status;
                    return result;
                }
            });

            //AT_TYPE (付加アタッチメントIDの読み取り)
            cmdResActList.Add(new CmdResAct() {
                MatchStr = "AT_TYPE,2",
                ActQuery = (prms, it) => {
                    string status = string.Empty;
                    bool result = false;
                    if (it.ReturnsError) {
                        status = "32101";
                        result = false;
                    } else if (emurateParams.IsAdditionalAttachmentUnloaded) {
                        // An unloaded additional attachment reads as the six-digit "000000",
                        // unlike the "1" used for AT_TYPE,1.
                        status = "000000";
                        result = true;
                    } else {
                        status = emurateParams.AdditionalAttachmentTypeNum.ToString();
                        result = true;
                    }
                    it.ResStr = status;
                    return result;
                }
            });
        }

        /// <summary>
        /// Adds intensity and threshold entries for channels 1 to CH_MAX_NUM, plus the LS_ entries
        /// from AddLSCommands for each channel.
        /// </summary>
        private static void AddLaserStateCommands(ICMEmurateParamsViewModel emurateParams, List<CmdResAct> cmdResActList)
        {
            const int CH_MAX_NUM = 4;

            // Finds the LaserState whose ChannelNumber equals the channel text. Convert.ToInt32
            // throws on non-numeric text, and Single throws if no state or more than one state has
            // that number.
            Func<string, LaserState> getLaserState = (num) => emurateParams.LaserState.Where(s => s.ChannelNumber == Convert.ToInt32(num)).Single();
            //BC_INTENSITY
            for (int i = 1; i <= CH_MAX_NUM; i++)
            {
                // The delegates take the channel from prms[1] instead of capturing i: a for loop
                // has one shared variable, so a captured i would read 5 in every entry once the
                // loop ends. MatchStr is built from i at once.
                cmdResActList.Add(new CmdResAct()
                {
                    MatchStr = "BC_INTENSITY," + i.ToString(),
                    ResStr = "0",
                    ActWrite = (prms, it) => { getLaserState(prms[1]).Intensity_percent = float.Parse(prms[2]); return !it.ReturnsError; },
                    ActQuery = (prms, it) => {
                        var state = getLaserState(prms[1]);
                        it.ResStr = (state.Intensity_percent).ToString();
                        return true;
                    }
                });
                cmdResActList.Add(new CmdResAct()
                {
                    MatchStr = "BC_LASERTHRESHH," + i.ToString(),
                    ResStr = "0",
                    ActWrite = (prms, it) => { getLaserState(prms[1]).ThreshHi = int.Parse(prms[2]); return !it.ReturnsError; },
                    ActQuery = (prms, it) => {
                        var state = getLaserState(prms[1]);
                        it.ResStr = (state.ThreshHi).ToString();
                        return true;
                    }
                });
                cmdResActList.Add(new CmdResAct()
                {
                    MatchStr = "BC_LASERTHRESHL," + i.ToString(),
                    ResStr = "0",
                    ActWrite = (prms, it) => { getLaserState(prms[1]).ThreshLo = int.Parse(prms[2]); return !it.ReturnsError; },
                    ActQuery = (prms, it) => {
                        var state = getLaserState(prms[1]);
                        it.ResStr = (state.ThreshLo).ToString();
                        return true;
                    }
                });

                // chNum is passed by value, so each LS_ entry gets its own channel number in its
                // match string.
                AddLSCommands(emurateParams, cmdResActList, i);
            }
        }

        /// <summary>
        /// LS_POWERのコマンドを生成する
        /// </summary>
        /// <param name="emurateParams"></param>
        /// <param name="cmdResActList"></param>
        /// <param name="chNum"></param>
        private static void AddLSCommands(ICMEmurateParamsViewModel emurateParams, List<CmdResAct> cmdResActList, int chNum) {
            // LS_POWER ignores chNum when answering: it looks across all channels for the one
            // laser with Intensity_percent above 0, so every LS_POWER,n gives the same reply.
            cmdResActList.Add(new CmdResAct() {
                MatchStr = "LS_POWER," + chNum.ToString(),
                ResStr = "0",
                ActQuery = (prms, it) => {
                    try {
                        // The test is strictly greater than 0, so a channel at 0 percent counts as
                        // off.
                        var enabledCh = emurateParams.LaserState.Where(s => s.Intensity_percent > 0).ToArray(); //パーセンテージが0以上のチャンネルを検出
                        if (enabledCh.Count() > 0) {
                            // Single throws when two or more channels are on, and the catch below
                            // then handles it.
                            var state = enabledCh.Single();
                            // Picks the sample whose Dac_adu is nearest the state's CalcDacVal:
                            // each sample is paired with the minimum distance over all samples and
                            // kept if its own distance equals it. E.g. target 100 with samples at
                            // 90, 105 and 120 gives distances 10, 5 and 20, so the 105 sample's
                            // Power_mw is reported; on a tie, First takes the earlier sample.
                            Func<LaserState.DacMonitor, double> getMinValue = (sample) => { return Math.Abs(sample.Dac_adu - state.CalcDacVal()); };
                            var power = state.TestSamplingData.Select(data => new { data = data, minval = state.TestSamplingData.Min(getMinValue) })
                                .Where(e => e.minval == getMinValue(e.data))
                                .Select(e => e.data);

                            it.ResStr = power.First().Power_mw.ToString();
                        } else {
                            // With no channel on, the reply is a fixed 0.017.
                            it.ResStr = (0.017).ToString();
                        }
                        return true;
                    } catch {
                        return true;
                    }
                }
            });
            // Fixed coefficient replies for each channel, with no delegate.
            cmdResActList.Add(new CmdResAct() {
                MatchStr = "LS_FIXEDNUMA," + chNum.ToString(),
                ResStr = "1",
            });
            cmdResActList.Add(new CmdResAct() {
                MatchStr = "LS_FIXEDNUMB," + chNum.ToString(),
                ResStr = "0",
            });
        }

        /// <summary>
        /// Builds TC_CURRTEMP entries whose reply follows the emulated SSR control state: for a
        /// sensor mapped to an SSR channel, turning that channel's control on makes the sensor read
        /// its target temperature; otherwise it reads the room-air status "25.0,0".
        /// </summary>
        private static void AddTCCommands(ICMEmurateParamsViewModel emurateParams, List<CmdResAct> cmdResActList) {
            //TC_CURRTEMP
            string roomAirTemperatureStatus = "25.0," + 0.ToString();
            // One entry per thermo sensor enum value; the inner-air channel gets a fixed room-air
            // reply with no delegate.
            foreach (D.EICMThermoSensorChNum sensorCh in Enum.GetValues(typeof(D.EICMThermoSensorChNum))) {
                int sensorChNum = (int)sensorCh;
                if (sensorCh == D.EICMThermoSensorChNum.CHINNERAIR) {
                    cmdResActList.Add(new CmdResAct() { MatchStr = "TC_CURRTEMP," + sensorChNum.ToString(), ResStr = roomAirTemperatureStatus });
                    continue;
                }

                //ステージ、対物レンズ
                Dictionary<D.EICMThermoSensorChNum, D.EICMSsCtrlChNum> sensorssrDic = new Dictionary<D.EICMThermoSensorChNum, D.EICMSsCtrlChNum>();
                // This sensor-to-SSR map is rebuilt on each iteration and captured by that
                // iteration's delegate.
                sensorssrDic.Add(D.EICMThermoSensorChNum.CHOBJLENS, D.EICMSsCtrlChNum.CHOBJSSR);
                sensorssrDic.Add(D.EICMThermoSensorChNum.CHOBJLENS_CU, D.EICMSsCtrlChNum.CHOBJSSR_CU);
                sensorssrDic.Add(D.EICMThermoSensorChNum.CHOBJLENS_CD, D.EICMSsCtrlChNum.CHOBJSSR_CD);
                sensorssrDic.Add(D.EICMThermoSensorChNum.CHSTAGE, D.EICMSsCtrlChNum.CHSTAGESSR);
                sensorssrDic.Add(D.EICMThermoSensorChNum.CHSTAGE_FR, D.EICMSsCtrlChNum.CHSTAGESSR_FR);
                sensorssrDic.Add(D.EICMThermoSensorChNum.CHSTAGE_RR, D.EICMSsCtrlChNum.CHSTAGESSR_RR);

                CmdResAct setCmd = new CmdResAct() {
                    MatchStr = "TC_CURRTEMP," + sensorChNum.ToString(),
                    ResStr = roomAirTemperatureStatus,
                    ActQuery = (prms, it) => {
                        // sensorCh is a foreach variable, which C# makes fresh for each iteration,
                        // so each delegate tests its own sensor.
                        bool isControlOnFlg = false;
                        decimal curTargetTemp = 0;
                        string ctrlOnCmdStr = string.Empty;
                        string targetTempCmdStr = string.Empty;
                        if (sensorssrDic.ContainsKey(sensorCh)) {
                            D.EICMSsCtrlChNum ssrCtrlCh;
                            sensorssrDic.TryGetValue(sensorCh, out ssrCtrlCh);
                            ctrlOnCmdStr = "TC_SSRCTRLON," + ((int)ssrCtrlCh).ToString();
                            targetTempCmdStr = "TC_SSRTRGTTEMP," + ((int)ssrCtrlCh).ToString();
                        }
                        // Reads the current ResStr of the SSR entries from CommandDictionary at
                        // query time; those entries are added further down this method. Control
                        // counts as on only when that reply is exactly "1".
                        if (emurateParams.CommandDictionary.ContainsKey(ctrlOnCmdStr)) {
                            isControlOnFlg = emurateParams.CommandDictionary[ctrlOnCmdStr].ResStr == "1" ? true : false;
                        }
                        if (emurateParams.CommandDictionary.ContainsKey(targetTempCmdStr)) {
                            // A target that does not parse leaves curTargetTemp at 0, so an active
                            // channel then reads "0" before the comma.
                            decimal.TryParse(emurateParams.CommandDictionary[targetTempCmdStr].ResStr, out curTargetTemp);
                        }

                        //ResStrを 温度,オフセット値　に分割して、ResStrを整形する
                        string[] resStrs = it.ResStr.Split(',');
                        // The part after the comma comes from the current reply, e.g. control on
                        // with target "37.0" turns "25.0,0" into "37.0,0".
                        if (isControlOnFlg) {
                            it.ResStr = curTargetTemp.ToString() + "," + resStrs[1]; //コントロール中の場合は、設定値をResStrHeadにセットして返却
                        } else {
                            it.ResStr = roomAirTemperatureStatus; //コントロールしていない場合は、室温をResStrHeadにして返却
                        }
                        return !it.ReturnsError;
                    }
                };
                cmdResActList.Add(setCmd);
            }

            //TC_SSRなどの各コマンド
            foreach (int ssrChNum in Enum.GetValues(typeof(D.EICMSsCtrlChNum))) {
                // Five entries per SSR control channel, all starting at "0", so control starts off
                // and mapped sensors read room air until a TC_SSRCTRLON entry holds "1".
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSRCTRLON," + ssrChNum.ToString(), ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSRPARAMP," + ssrChNum.ToString(), ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSRPARAMI," + ssrChNum.ToString(), ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSRPARAMD," + ssrChNum.ToString(), ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSRTRGTTEMP," + ssrChNum.ToString(), ResStr = "0" });
            }

            // The static "0.5" is always replaced by the current SIOffset.
            cmdResActList.Add(new CmdResAct() {
                MatchStr = "TC_OFFSETTEMP,1",
                ResStr = "0.5",
                ActQuery = (prms, it) => {
                    it.ResStr = emurateParams.SIOffset.ToString();
                    return !it.ReturnsError;
                }
            });
        }
        /// <summary>
        /// CQ/GetAsmxのコマンドを生成する
        /// </summary>
        /// <param name="emurateParams"></param>
        /// <param name="cmdResActList"></param>
        private static void AddCQGASMXCommands(ICMEmurateParamsViewModel emurateParams, List<CmdResAct> cmdResActList) {
            // These entries are kept in locals, so the GM_CO2 write reads the current ResStr of
            // these same objects on every call.
            var gmFixedNumA = new CmdResAct() { MatchStr = "GM_FIXEDNUMA,1", ResStr = "0.8982" };
            var gmFixedNumB = new CmdResAct() { MatchStr = "GM_FIXEDNUMB,1", ResStr = "0.0526" };
            cmdResActList.Add(gmFixedNumA);
            cmdResActList.Add(gmFixedNumB);

            // This entry has no initial reply; until a write sets one, or whenever ResStr is
            // empty, a query fills in "0.04".
            cmdResActList.Add(new CmdResAct() {
                MatchStr = "GM_CO2,1",
                ActWrite = (prms, self) => {
                    // The value is taken as the second-to-last parameter, counted from the end of
                    // prms.
                    var cq = prms.ElementAt(prms.Length - 2);
                    decimal cqValue;
                    if (decimal.TryParse(cq, out cqValue)) {
                        decimal cqA, cqB;
                        // An unparsable coefficient falls back to A = 1 and B = 0, which makes
                        // target equal the input.
                        if (!decimal.TryParse(gmFixedNumA.ResStr, out cqA)) { cqA = 1; }
                        if (!decimal.TryParse(gmFixedNumB.ResStr, out cqB)) { cqB = 0; };

                        // target = (value - B) / A, with 0 kept as 0. E.g. 0.9508 with A 0.8982
                        // and B 0.0526 gives 1; being odd, it is shown as 3 at first and the
                        // delayed task sets 1 after 10 s. An even target is shown 2 lower at
                        // first, so 0 first reads -2.
                        var target = cqValue == 0 ? 0 : (cqValue - cqB) / cqA;
                        self.ResStr = (target % 2 == 0 ? (target - 2) : (target + 2)).ToString();

                        //1秒のうちに戻ってくると再測定なので非同期処理で加工する
                        Task.Run(async () => {
                            // Each write starts its own delayed task, so a task from an earlier
                            // write still sets its own target when its 10 s end, even after a
                            // later write.
                            await Task.Delay(10000); //10秒測定
                            self.ResStr = target.ToString();
                        });
                    } else {
                        // Non-numeric input is stored and echoed back unchanged.
                        self.ResStr = cq;
                    }

                    return true;
                },
                ActQuery = (prms, self) => { if (string.IsNullOrEmpty(self.ResStr)) self.ResStr = "0.04"; return true; }
            });
        }

        /// <summary>
        /// Returns a view model whose entries are built in code, with reply text, error code and
        /// error flag taken from the saved file wherever a match string appears in both; with no
        /// saved file, the result is built from code alone.
        /// </summary>
        public static ICMEmurateParamsViewModel LoadEmuCommands()
        {
            // DefaultPath is static and is set before both Load and Save, so both use the user
            // setting folder.
            Serializer<ICMEmurateParams>.DefaultPath = FolderUtil.GetUserSettingFolder();
            var model = Serializer<ICMEmurateParams>.Load();

            // A null result means nothing was loaded, so the new model gets only the values built
            // in code.
            if(model == null)
            {
                model = new ICMEmurateParams();
                var viewModel1 = new ICMEmurateParamsViewModel(model);
                AddCommands(viewModel1);
                return viewModel1;
            }
            var temp = new List<CmdResAct>();
            // The loaded entries are cloned before AddCommands registers the list built in code,
            // and these clones supply the values restored below.
            foreach (CmdResAct ccmd in model.Commands) {
                temp.Add((CmdResAct)ccmd.Clone());
            }

            var viewModel = new ICMEmurateParamsViewModel(model);

            AddCommands(viewModel);

            // Pairs every model.Commands entry with every clone and keeps the pairs whose MatchStr
            // is equal; a clone with no counterpart is dropped, and with duplicate match strings
            // the last pair processed wins. E.g. a saved "SYS_SN,1" with ResStr "1234" replaces
            // the code's "0001". The loop leaves the delegates untouched.
            foreach(var tmps in model.Commands.SelectMany(file => temp, (file, tmps) => new { file, tmps }).Where(e => e.file.MatchStr == e.tmps.MatchStr).Select(e => new { tmps = e.tmps, file = e.file })) {
                //変更できない部分はファイルの内容から再設定する
                tmps.file.ErrCode = tmps.tmps.ErrCode;
                tmps.file.ResStr = tmps.tmps.ResStr;

                tmps.file.ReturnsError = tmps.tmps.ReturnsError;
            }

            return viewModel;
        }

        /// <summary>
        /// Writes the parameter object to the same user setting folder that LoadEmuCommands reads.
        /// </summary>
        public static void SaveEmuCommands(ICMEmurateParams emurateParams)
        {
            Serializer<ICMEmurateParams>.DefaultPath = FolderUtil.GetUserSettingFolder();
            var aa = new Serializer<ICMEmurateParams>(emurateParams);
            aa.Save();
        }
    }
}
