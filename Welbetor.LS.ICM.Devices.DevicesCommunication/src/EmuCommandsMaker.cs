/*
 * Builds and saves the emulator's table of command entries, each pairing a MatchStr key such as
 * "ZM_MOVE,1" with a response string, an error code, an error flag and optional write and query
 * lambdas. LoadEmuCommands reads saved EmurateParams, wraps them (or a new instance) in an
 * EmurateParamsViewModel and calls AddCommands, which builds the whole list through three helper
 * methods and registers it in one call. Saved values are then copied onto fresh entries with the
 * same key, so behaviour comes from code while values come from the file. Many lambdas share state
 * on the view model, and some read other entries through CommandDictionary when queried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Devices.DevicesCommunication
{
    /// <summary>
    /// Holds only static methods and no fields, so every call works on the view model passed in or
    /// created by LoadEmuCommands.
    /// </summary>
    public class EmuCommandsMaker
    {
        /// <summary>
        /// 命令集を作成する
        /// </summary>
        /// <param name="emurateParams"></param>
        private static void AddCommands(EmurateParamsViewModel emurateParams)
        {
            // The list is built fresh on every call. The SI, AF and TC helpers append to it in
            // between, and the whole set is registered once at the end. Entries with only ResStr
            // answer with that fixed text. Entries with ActWrite or ActQuery run the lambda with
            // the parsed parameters (prms, whose value arguments start at index 2) and the entry
            // itself, and the lambda may rewrite the entry's ResStr.
            var commands = new List<CmdResAct>();

            //SYS
            commands.Add(new CmdResAct() { MatchStr = "SYS_VER,0", ResStr = "1.07.01" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_SN,0", ResStr = "0001" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_PRODUCTID,0", ResStr = "CV1kEmulatorV2" });

            commands.Add(new CmdResAct() { MatchStr = "ST_VER,1", ResStr = "1.07.01" });
            commands.Add(new CmdResAct() { MatchStr = "ST_VER,2", ResStr = "1.07.01" });//x,y轴のVersion

            commands.Add(new CmdResAct() { MatchStr = "ZM_VER,0", ResStr = "1.07.01" });
            commands.Add(new CmdResAct() { MatchStr = "MSREV_VER,0", ResStr = "1.07.01" });
            commands.Add(new CmdResAct() { MatchStr = "FW_VER,0", ResStr = "1.07.01" });
            commands.Add(new CmdResAct() { MatchStr = "PT_VER,1", ResStr = "1.07.01" });//x,yのversion
            commands.Add(new CmdResAct() { MatchStr = "PT_VER,2", ResStr = "1.07.01" });//x,yのversion

            commands.Add(new CmdResAct() { MatchStr = "TC_VER,0", ResStr = "1.08.02" });
            commands.Add(new CmdResAct() { MatchStr = "SI_VER,0", ResStr = "1.01" });
            // DateTime.Now is read once, while the table is built, and formatted with the current
            // culture. If a saved file holds this key, the merge in LoadEmuCommands replaces it
            // with the saved text.
            commands.Add(new CmdResAct() { MatchStr = "SYS_BUILDTIME,0", ResStr = DateTime.Now.ToString() });

            // ZAxis config
            commands.Add(new CmdResAct() { MatchStr = "FW_POS,1", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "FW_SPEED,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "FW_SPEEDMIN,1", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "FW_SPEEDMAX,1", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "FW_ACCELERATION,1", ResStr = "4" });
            commands.Add(new CmdResAct() { MatchStr = "FW_DECELERATION,1", ResStr = "5" });

            ////ZAxis config
            commands.Add(new CmdResAct() { MatchStr = "ZM_POS,1", ResStr = "2" });
            // A write passes the raw prms[2] string to ZMMove. A query ignores the stored "2" and
            // reports ZPosition_pulse. Both lambdas return !ReturnsError, so setting the entry's
            // error flag makes them report failure while the move still takes effect.
            commands.Add(new CmdResAct() { MatchStr = "ZM_MOVE,1", ResStr = "2",
                ActWrite = (prms, it) =>
                {
                    emurateParams.ZMMove(prms[2]);
                    return !it.ReturnsError;
                },
                ActQuery = (prms, it) =>
                {
                    it.ResStr = emurateParams.ZPosition_pulse.ToString();
                    return !it.ReturnsError;
                }
            });
            // Relative move through ZMMoveRel. Its query reads the same ZPosition_pulse as
            // ZM_MOVE,1, so both keys always report one shared position.
            commands.Add(new CmdResAct() { MatchStr = "ZM_MOVE+,1", ResStr = "2",
                ActWrite = (prms, it) =>
                {
                    emurateParams.ZMMoveRel(prms[2]);
                    return !it.ReturnsError;
                },
                ActQuery = (prms, it) =>
                {
                    it.ResStr = emurateParams.ZPosition_pulse.ToString();
                    return !it.ReturnsError;
                }
            });
            commands.Add(new CmdResAct() { MatchStr = "ZM_SPEED,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "ZM_SPEEDMIN,1", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "ZM_SPEEDMAX,1", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "ZM_ACCELERATION,1", ResStr = "4" });
            commands.Add(new CmdResAct() { MatchStr = "ZM_DECELERATION,1", ResStr = "5" });

            //XY Config
            commands.Add(new CmdResAct() { MatchStr = "SYS_MOTORPOSPULSE,1", ResStr = "630000" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_MOTORPOSPULSE,2", ResStr = "490000" });
            // A write needs at least four elements in prms: prms[2] becomes X and prms[3] becomes
            // Y, both kept as unparsed strings. ST_MOVE,1 and ST_MOVE,2 write the same two
            // properties, so all three keys stay consistent. For example, after writing 100 and
            // 200 here, a query answers "100,200" and ST_MOVE,1 answers "100".
            commands.Add(new CmdResAct() { MatchStr = "ST_MOVE,0", ResStr = "630000,490000", ErrCode="30108", ActWrite =
                (prms, it)  =>
                {
                    emurateParams.StagePositionStrX = prms[2];
                    emurateParams.StagePositionStrY = prms[3];
                    return !it.ReturnsError;
                },
                ActQuery = (prms,it) =>
                {
                    it.ResStr = emurateParams.StagePositionStrX + "," + emurateParams.StagePositionStrY;
                    return !it.ReturnsError;
                }
            });
            commands.Add(new CmdResAct() { MatchStr = "ST_TEHCHINGPOS,0", ResStr = "3,1" });
            commands.Add(new CmdResAct() { MatchStr = "ST_POS,1", ResStr = "2"});

            commands.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,1", ResStr = "240000" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,2", ResStr = "240000" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,3", ResStr = "240000" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,4", ResStr = "240000" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,5", ResStr = "240000" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_OBJOBSPULSE,6", ResStr = "240000" });

            // XAxis config
            commands.Add(new CmdResAct() { MatchStr = "ST_MOVE,1", ResStr = "630000",
                ActWrite =
                (prms, it)  =>
                {
                    // Sets only X, leaving the Y stored by ST_MOVE,0 or ST_MOVE,2 unchanged.
                    emurateParams.StagePositionStrX = prms[2];
                    return !it.ReturnsError;
                },
                ActQuery = (prms,it) =>
                {
                    it.ResStr = emurateParams.StagePositionStrX;
                    // Unlike the write, this query reports success even when ReturnsError is set.
                    return true;
                }
            });
            commands.Add(new CmdResAct() { MatchStr = "ST_SPEED,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "ST_SPEEDMIN,1", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "ST_SPEEDMAX,1", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "ST_ACCELERATION,1", ResStr = "4" });
            commands.Add(new CmdResAct() { MatchStr = "ST_DECELERATION,1", ResStr = "5" });
            commands.Add(new CmdResAct() { MatchStr = "ST_TEHCHINGPOS,1", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "ST_SENSOR,1", ResStr = "0" });
            commands.Add(new CmdResAct() { MatchStr = "ST_POS,2", ResStr = "3" });
            // Yaxis config
            commands.Add(new CmdResAct() { MatchStr = "ST_MOVE,2", ResStr = "490000",
                ActWrite =
                (prms, it)  =>
                {
                    // Y counterpart of ST_MOVE,1. Its query below likewise returns true whatever
                    // ReturnsError says.
                    emurateParams.StagePositionStrY = prms[2];
                    return !it.ReturnsError;
                },
                ActQuery = (prms,it) =>
                {
                    it.ResStr = emurateParams.StagePositionStrY;
                    return true;
                }
            });
            commands.Add(new CmdResAct() { MatchStr = "ST_SPEED,2", ResStr = "4" });
            commands.Add(new CmdResAct() { MatchStr = "ST_SPEEDMIN,2", ResStr = "0" });
            commands.Add(new CmdResAct() { MatchStr = "ST_SPEEDMAX,2", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "ST_ACCELERATION,2", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "ST_DECELERATION,2", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "ST_SENSOR,2", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "ST_TEHCHINGPOS,2", ResStr = "1"});
            commands.Add(new CmdResAct() { MatchStr = "ST_PLATETYPE,0", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "ST_PLATETYPE,1", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "ST_PLATETYPE,2", ResStr = "3" });

            // SH1 config
            commands.Add(new CmdResAct() { MatchStr = "BC_SH,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "BC_SHDELAY,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "BC_POWER,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "BC_INTENSITY,1", ResStr = "10" });
            commands.Add(new CmdResAct() { MatchStr = "BC_ISVALID,1", ResStr = "0" });
            commands.Add(new CmdResAct() { MatchStr = "BC_WLENGTH,1", ResStr = "488" });

            // SH3 config
            commands.Add(new CmdResAct() { MatchStr = "BC_SH,2", ResStr = "0" });
            commands.Add(new CmdResAct() { MatchStr = "BC_SHDELAY,2", ResStr = "20" });
            commands.Add(new CmdResAct() { MatchStr = "BC_POWER,2", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "BC_INTENSITY,2", ResStr = "20" });
            commands.Add(new CmdResAct() { MatchStr = "BC_ISVALID,2", ResStr = "0" });
            commands.Add(new CmdResAct() { MatchStr = "BC_WLENGTH,2", ResStr = "561" });

            // SH4 config
            commands.Add(new CmdResAct() { MatchStr = "BC_SH,3", ResStr = "0" });
            commands.Add(new CmdResAct() { MatchStr = "BC_SHDELAY,3", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "BC_POWER,3", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "BC_INTENSITY,3", ResStr = "30" });
            commands.Add(new CmdResAct() { MatchStr = "BC_ISVALID,3", ResStr = "0" });
            commands.Add(new CmdResAct() { MatchStr = "BC_WLENGTH,3", ResStr = "405" });
            commands.Add(new CmdResAct() { MatchStr = "BCND_MOVE,3", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "BCND_COFF,3", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "BCND_SENSOR,3", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "BCND_MONITOR,3", ResStr = "1" });

            // CassetteSlideUnit config
            commands.Add(new CmdResAct() { MatchStr = "CSU_MS,1", ResStr = "1800" });
            commands.Add(new CmdResAct() { MatchStr = "CSU_UNITTYPE,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "CSU_DISKTYPE,0", ResStr = "0" });
            commands.Add(new CmdResAct() { MatchStr = "CSU_DISKTYPE,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "CSU_DISKTYPE,2", ResStr = "-1" });

            commands.Add(new CmdResAct() { MatchStr = "CSUDISK_POS,0", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "CSUDISK_POS,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "CSUDISK_POS,2", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "CSUDISK_POS,3", ResStr = "1" });

            commands.Add(new CmdResAct() { MatchStr = "CSUDISK_MOVE,1", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "CSUDISK_SENSOR,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "CSUDISK_COFF,1", ResStr = "0" });

            // Microscope
            commands.Add(new CmdResAct() {MatchStr = "MSREV_POS,1", ResStr = "2", ErrCode="", ActWrite =
                (prms, it)  =>
                {
                    // int.Parse throws on a non-numeric argument. The stored int is what the query
                    // returns, so the initial "2" only lasts until the first query.
                    emurateParams.MSRevolverPos = int.Parse(prms[2]);
                    return !it.ReturnsError;
                },
                ActQuery = (prms,it) =>
                {
                    it.ResStr = emurateParams.MSRevolverPos.ToString();
                    return true;
                }
            });
            commands.Add(new CmdResAct() { MatchStr = "MSREV_MOVE,1", ResStr = "6" });
            commands.Add(new CmdResAct() { MatchStr = "MSREV_SPEED,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "MSREV_SPEEDMIN,1", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "MSREV_SPEEDMAX,1", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "MSREV_ACCELERATION,1", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "MSREV_DECELERATION,1", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "MSREV_SENSOR,1", ResStr = "0" });
            commands.Add(new CmdResAct() { MatchStr = "MSREV_COFF,1", ResStr = "1" });

            commands.Add(new CmdResAct() { MatchStr = "MSCC_POS,5", ResStr = "2" });
            // The leading spaces in these responses are part of ResStr and are sent exactly as
            // written.
            commands.Add(new CmdResAct() { MatchStr = "MSCC_MOVE,5", ResStr = "  6" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_SPEED,5", ResStr = "  1" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_SPEEDMIN,5", ResStr = "  2" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_SPEEDMAX,5", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_ACCELERATION,5", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_DECELERATION,5", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_SENSOR,5", ResStr = "0" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_COFF,5", ResStr = "1" });

            commands.Add(new CmdResAct() { MatchStr = "MSCC_POS,6", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_MOVE,6", ResStr = "5" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_SPEED,6", ResStr = "0" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_SPEEDMIN,6", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_SPEEDMAX,6", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_ACCELERATION,6", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_DECELERATION,6", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_SENSOR,6", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "MSCC_COFF,6", ResStr = "1" });

            //SI 
            AddSICommans(emurateParams, commands);

            // WM
            commands.Add(new CmdResAct() { MatchStr = "WM_POWER,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_WMPARAM,1", ResStr = "-0.0000086759" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_WMPARAM,2", ResStr = "0.0072969325" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_WMPARAM,3", ResStr = "42.786821693" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_WMPARAM,4", ResStr = "0.007898126" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_WMPARAM,5", ResStr = "-0.646354411" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_WMPARAM,6", ResStr = "13.95713466" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_WMPARAM,7", ResStr = "0.8738348" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_WMPARAM,8", ResStr = "50" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_WMPARAM,9", ResStr = "25" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_WMPARAM,10", ResStr = "60" });

            // AF
            AddAFCommands(emurateParams, commands);
            // TC
            commands.Add(new CmdResAct() { MatchStr = "TCAD_VOLT,207", ResStr = "200",
                ActQuery = (prms, it) =>
                {
                    // The response comes from WaterLevel_mv on the view model, so the stored "200"
                    // is replaced on each query.
                    it.ResStr = emurateParams.WaterLevel_mv.ToString();
                    return !it.ReturnsError;
                }
            });
            commands.Add(new CmdResAct() { MatchStr = "SYS_SITYPE,0", ResStr = "0",
                ActQuery = (prms, it) =>
                {
                    var res = string.Empty; var retb = false;
                    // While no attachment is loaded, or the error flag is set, the query puts
                    // "32101" in ResStr itself (not in ErrCode) and returns false. Otherwise it
                    // returns SITypeNum and true. For example, with IsAttachmentUnloaded true the
                    // reply is "32101" with failure.
                    if(emurateParams.IsAttachmentUnloaded || it.ReturnsError)
                    {
                        res = "32101";//No attachment error
                        retb = false;
                    }
                    else
                    {
                        res = emurateParams.SITypeNum.ToString();
                        retb = true;
                    }
                    it.ResStr = res;
                    return retb;
                }
            });
            commands.Add(new CmdResAct() { MatchStr = "SYS_LASERTYPE,1", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_LASERTYPE,2", ResStr = "2" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_LASERTYPE,3", ResStr = "3" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_LASERTYPE,4", ResStr = "4" });
            commands.Add(new CmdResAct() { MatchStr = "BC_CHECK,1", ResStr = "ALARM:0,STABLE:1" });
            commands.Add(new CmdResAct() { MatchStr = "BC_CHECK,2", ResStr = "ALARM:0,STABLE:1" });
            commands.Add(new CmdResAct() { MatchStr = "BC_CHECK,3", ResStr = "ALARM:0,STABLE:1" });
            commands.Add(new CmdResAct() { MatchStr = "BC_CHECK,4", ResStr = "ALARM:0,STABLE:1" });

            commands.Add(new CmdResAct() { MatchStr = "ST_POS,0", ResStr = "0",
                ActWrite = (prms, it) =>
                {
                    // Only the argument "2" marks the door as opened; any other value marks it
                    // closed. Opening blocks the calling thread for 1.5 s. The write ignores
                    // ReturnsError and always reports success.
                    emurateParams.IsDoorOpened = prms[2] == "2";
                    if(prms[2] == "2"){
                        System.Threading.Thread.Sleep(1500);
                    }
                    return true;
                },
                ActQuery = (prms, it) =>
                {
                    // Maps the flag back to "2" or "1", so the initial "0" is never returned once
                    // a query runs.
                    it.ResStr = emurateParams.IsDoorOpened ? "2" : "1";
                    return true;
                }
            });
            commands.Add(new CmdResAct() { MatchStr = "SYS_INTERLOCK,0", ResStr = "0",
                ActQuery = (prms, it) =>
                {
                    // Reports the view model's interlock flag as "1" or "0" and ignores the error
                    // flag.
                    it.ResStr = emurateParams.IsInterlocked ? "1" : "0";
                    return true;
                }
            });
            commands.Add(new CmdResAct() { MatchStr = "SYS_SIOFFSET,0", ResStr = "0.5",
                ActQuery = (prms, it) =>
                {
                    // Reports the live SIOffset, replacing the stored "0.5" on each query.
                    it.ResStr = emurateParams.SIOffset.ToString();
                    return !it.ReturnsError;
                }
            }); 
            commands.Add(new CmdResAct() { MatchStr = "SYS_SITBLTYPE,0", ResStr = "3",
                ActQuery = (prm2, it) =>
                {
                    it.ResStr = emurateParams.SITblType.ToString();
                    return !it.ReturnsError;
                }
            }); 
            commands.Add(new CmdResAct() { MatchStr = "SYS_SIENVTYPE,0", ResStr = "1" });
            commands.Add(new CmdResAct() { MatchStr = "SYS_SIFANON,0", ResStr = "1" });

            // The TC entries are added here. Their TC_CURRTEMP lambdas look up the TC_DACTRLON and
            // TC_DATRGTTEMP entries only when queried, so it is enough that those entries are
            // registered by then.
            AddTCCommands(emurateParams, commands);
            
            commands.Add(new CmdResAct() { MatchStr = "SYS_SISN,0", ResStr = "ABCDEFG" });
            commands.Add(new CmdResAct() { MatchStr = "AF_GETBUFLEN,0", ResStr = "2000"});
            commands.Add(new CmdResAct() { MatchStr = "AF_GETBUFSTART,0", ResStr = "240000"});
            commands.Add(new CmdResAct()
            {
                MatchStr = "AF_GETBUF,0",
                ActQuery = (prms, it) =>
                {
                    // If prms[2] fails to parse, num stays 0 and the reply is "0". Otherwise the
                    // reply is the remainder by 1000: "12345" gives "345", and "-1500" gives
                    // "-500", because the C# remainder keeps the sign of the dividend.
                    var num = 0;
                    int.TryParse(prms[2], out num);
                    var ret = num % 1000;
                    it.ResStr = ret.ToString();
                    return !it.ReturnsError;
                }
            });

            // RegisterCommands receives the complete list in one call, after all helpers have
            // appended their entries.
            emurateParams.RegisterCommands(commands);

            // Default SI types are generated only when none were loaded, so types read from a
            // saved file are kept.
            if (emurateParams.SiTypes == null)
            {
                emurateParams.SiTypes = EmurateParams.GenDefSiTypes();
            }
        }

        /// <summary>
        /// AF用命令を追加する
        /// </summary>
        /// <param name="cmdResActList"></param>
        private static void AddAFCommands(EmurateParamsViewModel emurateParams, List<CmdResAct> cmdResActList)
        {
            cmdResActList.Add(new CmdResAct() { MatchStr = "AF_REV,0", ResStr = "2" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "AF_SH,0", ResStr = "0" });
            // A failed parse of prms[2] queries position 0. Each query computes the peak for the
            // requested position, records the pair through AddAFPos and returns the peak, so the
            // stored "240000" is only a placeholder.
            cmdResActList.Add(new CmdResAct() { MatchStr = "AF_GETRESULT,0", ResStr = "240000", ActQuery =
                (prms,it) => {
                    var pos = 0;
                    int.TryParse(prms[2], out pos);
                    var ret = emurateParams.GetAFPeakPosition(pos);
                    emurateParams.AddAFPos(pos, ret);
                    it.ResStr = ret.ToString();
                    return !it.ReturnsError;
                }});
            // Intensity counterpart of AF_GETRESULT. The result is recorded through AddAFInt.
            cmdResActList.Add(new CmdResAct() { MatchStr = "AF_GETRESULTI,0", ResStr = "240000", ActQuery =
                (prms,it) =>
                {
                    var pos = 0;
                    int.TryParse(prms[2], out pos);
                    var ret = emurateParams.GetAFPeakIntensity(pos);
                    emurateParams.AddAFInt(pos, ret);
                    it.ResStr = ret.ToString();
                    return !it.ReturnsError;
                }});
        }

        /// <summary>
        /// TC用命令を追加する
        /// </summary>
        /// <param name="cmdResActList"></param>
        private static void AddTCCommands(EmurateParamsViewModel emurateParams, List<CmdResAct> cmdResActList)
        {
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_LOAD_INIT_EX,1", ResStr = "1",
                ActQuery = (prms, it) =>
                {
                    // Leaves ResStr at "1" and only reports failure when the error flag is set.
                    return !it.ReturnsError;
                }
            }); 
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_ALMLOWTEMP,1", ResStr = "99.0",
                ActWrite = (prms ,it ) =>
                {
                    // Neither lambda changes any state. Both only turn the error flag into the
                    // return value.
                    return !it.ReturnsError;
                },
                ActQuery = (prms, it) =>
                {
                    return !it.ReturnsError;
                }

            }); 
            // 温調
            var roomAirTemperatureStatus = "25.0," + 0;
            // Goes through every EThermoSensorChNum value. Ch is its integer value, and it becomes
            // the channel part of the TC_CURRTEMP key. RoomAir gets a fixed entry. Every other
            // sensor gets a query lambda that captures sensorCh, the two mapping dictionaries and
            // roomAirTemperatureStatus ("25.0,0").
            foreach (EThermoSensorChNum sensorCh in Enum.GetValues(typeof(EThermoSensorChNum)))
            {
                int Ch = (int)sensorCh;

                // The room-air sensor always reports the fixed room-air reading.
                if (sensorCh == EThermoSensorChNum.RoomAir)
                {
                    // 外気は吐出温度側のみ設定
                    cmdResActList.Add(new CmdResAct()
                    {
                        MatchStr = "TC_CURRTEMP," + Ch, ResStr = roomAirTemperatureStatus,
                    });
                }
                else
                {
                    // DA温調チャンネル番号
                    Dictionary<EThermoSensorChNum, EDaCtrlChNum> sensordaDic = new Dictionary<EThermoSensorChNum, EDaCtrlChNum>()
                    {
                        {EThermoSensorChNum.DeviceTempCh1, EDaCtrlChNum.ChNum1},
                        {EThermoSensorChNum.DeviceTempCh2, EDaCtrlChNum.ChNum1},
                        {EThermoSensorChNum.DeviceTempCh3, EDaCtrlChNum.ChNum1},
                        {EThermoSensorChNum.DeviceTempCh4, EDaCtrlChNum.ChNum1},
                        {EThermoSensorChNum.DeviceTempCh5, EDaCtrlChNum.ChNum1},
                        {EThermoSensorChNum.DeviceTempCh6, EDaCtrlChNum.ChNum1},
                        {EThermoSensorChNum.InterlockCh7, EDaCtrlChNum.ChNum2},
                        {EThermoSensorChNum.CmrTempCh9, EDaCtrlChNum.ChNum3},
                        {EThermoSensorChNum.CmrInterlockTempCh10, EDaCtrlChNum.ChNum4},
                        {EThermoSensorChNum.StageInterlockTempCh11, EDaCtrlChNum.ChNum5},
                    };

                    // SSR温調チャンネル番号
                    Dictionary<EThermoSensorChNum, ESsCtrlChNum> sensorSsrDic = new Dictionary<EThermoSensorChNum, ESsCtrlChNum>
                    {
                        {EThermoSensorChNum.AirEnvTemp, ESsCtrlChNum.ChNum1 }
                    };


                    // When queried, the entry finds the sensor's DA or SSR control channel and
                    // builds that channel's TC_..CTRLON and TC_..TRGTTEMP keys. A sensor in
                    // neither dictionary, such as AirEnvInterlockTemp, gets empty command names.
                    // It then reports the room-air reading unless an ON entry is found under those
                    // names.
                    cmdResActList.Add(
                        new CmdResAct()
                        {
                            MatchStr = "TC_CURRTEMP," + Ch,
                            ResStr = roomAirTemperatureStatus, // 外気の温度
                            ActQuery =
                            (prms, it) =>
                            {
                                var ctrlOn = false;
                                decimal targetTemp = 0;
                                var ctrlOnCmd = string.Empty;
                                var targetTmpCmd = string.Empty;

                                // DA/SSR用番号取得
                                if (sensordaDic.ContainsKey(sensorCh))
                                {
                                    EDaCtrlChNum daChNum;

                                    // ContainsKey already succeeded above, so this TryGetValue
                                    // always finds the channel.
                                    sensordaDic.TryGetValue(sensorCh, out daChNum);
                                    ctrlOnCmd = "TC_DACTRLON," + (int)daChNum;
                                    targetTmpCmd = "TC_DATRGTTEMP," + (int)daChNum;
                                }
                                else if (sensorSsrDic.ContainsKey(sensorCh))
                                {
                                    ESsCtrlChNum ssChNum;

                                    sensorSsrDic.TryGetValue(sensorCh, out ssChNum);
                                    ctrlOnCmd = "TC_SSCTRLON," + (int)ssChNum;
                                    targetTmpCmd = "TC_SSTRGTTEMP," + (int)ssChNum;
                                }

                                // 温調ON/OFF　ON状態にあるのかをみる
                                if (emurateParams.CommandDictionary.ContainsKey(ctrlOnCmd))
                                {
                                    // Control counts as on only when the control entry's ResStr is
                                    // exactly "1". Those entries start at "0" (see the loops
                                    // below), so every sensor first reports room air.
                                    ctrlOn = emurateParams.CommandDictionary[ctrlOnCmd].ResStr == "1" ? true : false;
                                }

                                // val[1] is the second comma-separated field of the current
                                // response, "0" in the initial "25.0,0". When control is on,
                                // ResStr must contain a comma, or val[1] throws.
                                var val = it.ResStr.Split(',');

                                // 温調目標温度取得
                                if (emurateParams.CommandDictionary.ContainsKey(targetTmpCmd))
                                {
                                    // If the target text does not parse, targetTemp stays 0, so a
                                    // channel switched on with an unusable target reports 0 as its
                                    // temperature.
                                    decimal.TryParse(emurateParams.CommandDictionary[targetTmpCmd].ResStr, out targetTemp);
                                }

                                if (ctrlOn)
                                {
                                    // With control on and a target of "37.0", the reply under a
                                    // culture using "." is "37.0,0". The decimal keeps the parsed
                                    // scale, and the second field carries over.
                                    it.ResStr = targetTemp.ToString() + "," + val[1];
                                }
                                else
                                {
                                    // Switching control off drops any earlier target-based reply
                                    // and returns to the room-air reading.
                                    it.ResStr = roomAirTemperatureStatus;
                                }

                                return !it.ReturnsError;
                            }
                        });
                }
            }
            // Maps DA channels 1–5 to their reference sensor numbers, matching the pairs in
            // sensordaDic. The channel numbers in these keys are literal, not taken from
            // EDaCtrlChNum.
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_DAREFTMCH,1", ResStr = ((int)EThermoSensorChNum.DeviceTempCh1).ToString() ?? "" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_DAREFTMCH,2", ResStr = ((int)EThermoSensorChNum.InterlockCh7).ToString() ?? "" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_DAREFTMCH,3", ResStr = ((int)EThermoSensorChNum.CmrTempCh9).ToString() ?? "" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_DAREFTMCH,4", ResStr = ((int)EThermoSensorChNum.CmrInterlockTempCh10).ToString() ?? "" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_DAREFTMCH,5", ResStr = ((int)EThermoSensorChNum.StageInterlockTempCh11).ToString() ?? "" });
            // SSR channel 2 refers to AirEnvInterlockTemp. That sensor is not in sensorSsrDic, so
            // its TC_CURRTEMP does not follow SSR control.
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSREFTMCH,1", ResStr = ((int)EThermoSensorChNum.AirEnvTemp).ToString() ?? "" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSREFTMCH,2", ResStr = ((int)EThermoSensorChNum.AirEnvInterlockTemp).ToString() ?? "" });

            // デバイスチャンネル分ループ
            cmdResActList.Add(new CmdResAct() { MatchStr = "TC_DAMODE,1", ResStr = "0" });//FixTemp

            // Creates the control entries for each DA channel, keyed by the enum's integer value.
            // These are the exact keys the TC_CURRTEMP lambdas build. Each starts off with target
            // "0".
            foreach (EDaCtrlChNum daChNum in Enum.GetValues(typeof(EDaCtrlChNum)))
            {
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_DACTRLON," + (int)daChNum, ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_DAPARAMP," + (int)daChNum, ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_DAPARAMI," + (int)daChNum, ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_DAPARAMD," + (int)daChNum, ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_DATRGTTEMP," + (int)daChNum, ResStr = "0" });
            }

            // Same set of control entries for each SSR channel, read by the AirEnvTemp TC_CURRTEMP
            // lambda.
            foreach (ESsCtrlChNum ssChNum in Enum.GetValues(typeof(ESsCtrlChNum)))
            {
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSCTRLON," + (int)ssChNum, ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSPARAMP," + (int)ssChNum, ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSPARAMI," + (int)ssChNum, ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSPARAMD," + (int)ssChNum, ResStr = "0" });
                cmdResActList.Add(new CmdResAct() { MatchStr = "TC_SSTRGTTEMP," + (int)ssChNum, ResStr = "0" });
            }
        }

        /// <summary>
        /// SI用命令を追加する
        /// </summary>
        /// <param name="cmdResActList"></param>
        private static void AddSICommans(EmurateParamsViewModel emurateParams, List<CmdResAct> cmdResActList)
        {
            cmdResActList.Add(new CmdResAct() { MatchStr = "SI_MFCTRGT,1", ResStr = "180,DACH=2" });
            cmdResActList.Add(new CmdResAct() { MatchStr = "SI_PUMPON,1",
                ActWrite =
                (prms,it) =>
                {
                    // The argument is parsed as a decimal integer and its decimal digits are
                    // prefixed with "0x": "12" becomes "0x12", and "007" becomes "0x7". A
                    // non-numeric argument makes int.Parse throw.
                    it.ResStr = "0x" + int.Parse(prms[2]).ToString();
                    return !it.ReturnsError;
                }
            });
            // The cycle value is read by SIDA_DATA on every query, so changing this entry changes
            // that entry's ramp rate.
            cmdResActList.Add(new CmdResAct() { MatchStr = "SI_CO2CYCLE,1", ResStr = 2000.ToString() });
            cmdResActList.Add(new CmdResAct() { MatchStr = "SIDA_DATA,1", ResStr = "0",
                ActQuery =
                (prms,it) =>
                {
                    var num = 0;
                    // Each query reads the previous reply back as hex and advances it. If ResStr
                    // is not valid hex, num stays 0 and the reply resets to "0". If the
                    // SI_CO2CYCLE entry is missing or not an integer, num is unchanged and is only
                    // rewritten in uppercase hex, so "a" becomes "A".
                    if(int.TryParse(it.ResStr, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out num))
                    {
                        var cyclekeyname = "SI_CO2CYCLE,1";
                        if(emurateParams.CommandDictionary.ContainsKey(cyclekeyname)){
                            var cyclecmd = emurateParams.CommandDictionary[cyclekeyname];
                            var cyclenum = 0;
                            if(int.TryParse(cyclecmd.ResStr, out cyclenum))
                            {
                                var cyclemaxvoltage = 2000.0;
                                // The step is 2500 / 480 × (2000 / cycle), rounded by
                                // Convert.ToInt32 to the nearest even integer on ties. With the
                                // default cycle 2000, 5.208 gives 5, so the replies run "5", "A",
                                // "F" and so on. A cycle of 1000 gives 10.417, which rounds to 10.
                                // A cycle of 0 makes the step infinite, and Convert.ToInt32 throws
                                // OverflowException.
                                var cycletimems = cyclemaxvoltage/cyclenum;
                                var maxusets = 480.0;
                                // Values below 2500 grow by one step per query. From there the
                                // value is held at 2500 ("9C4"). A value just below 2500 can pass
                                // it by less than one step before the next query sets it back.
                                if(num < 2500)
                                {
                                    num += Convert.ToInt32(2500 / maxusets * cycletimems);
                                }
                                else
                                {
                                    num  = Convert.ToInt32(2500);
                                }
                            }
                        }
                    }
                    it.ResStr = num.ToString("X");
                    return !it.ReturnsError;
                }
            });
            cmdResActList.Add(new CmdResAct() { MatchStr = "SI_CO2TRGT,1", ResStr = "5.1",
                ActWrite = (prms, it) =>
                {
                    decimal tmpVal;
                    // Only a parsable target updates Co2Concentration_pct. An invalid value keeps
                    // the previous one, and this entry's own ResStr stays unchanged.
                    if(decimal.TryParse(prms[2], out tmpVal))
                    {
                        emurateParams.Co2Concentration_pct = tmpVal;
                    }
                    return !it.ReturnsError;
                }
            });
            cmdResActList.Add(new CmdResAct() { MatchStr = "SI_CURRCO2,1", ResStr = "5.1",
                ActQuery = (prms, it) =>
                {
                    // Reports the last accepted SI_CO2TRGT value at once, so the current CO2
                    // always equals the target.
                    it.ResStr = emurateParams.Co2Concentration_pct.ToString();
                    return !it.ReturnsError;
                }
            });
        }

        /// <summary>
        /// 保存したファイルから命令集を読み取って返す
        /// </summary>
        /// <returns></returns>
        public static EmurateParamsViewModel LoadEmuCommands()
        {
            // DefaultPath is a static setting on Serializer. Load and Save both set it to the user
            // settings folder right before use, so they read and write the same place.
            Serializer<EmurateParams>.DefaultPath = FolderUtil.GetUserSettingFolder();
            var emurateParams = Serializer<EmurateParams>.Load();

            // A null result, when nothing could be read, leads to a fresh parameter set with
            // default commands only.
            if (emurateParams == null)//読み込めなかった場合はデフォルト命令集を作る
            {
                emurateParams = new EmurateParams();
                var empVm = new EmurateParamsViewModel(emurateParams);
                EmuCommandsMaker.AddCommands(empVm);
                return empVm;
            }
            else//読み込めた場合はデフォルトコマンドの内容をユーザが保存したものに当てる
            {
                //deepcopy
                List<CmdResAct> temp = new List<CmdResAct>();
                // The saved commands are cloned before AddCommands runs, so their values are still
                // available to copy back once the fresh entries are registered.
                foreach(var c in emurateParams.Commands)
                {
                    temp.Add((CmdResAct)c.Clone());
                }

                var empVm = new EmurateParamsViewModel(emurateParams);
                EmuCommandsMaker.AddCommands(empVm);//この時点でemurateParams.Commandsの中のデータは初期化されている
                // Entries are paired only by equal MatchStr, comparing every fresh command with
                // every saved one. Saved entries whose MatchStr no longer exists are ignored. The
                // saved response, error code and error flag are copied onto the fresh command.
                foreach (var ca in emurateParams.Commands
                    .SelectMany(f=>temp, (file, tmps) => new {file, tmps})
                    .Where(e => e.file.MatchStr == e.tmps.MatchStr)
                    .Select(e => new { file = e.file, tmps = e.tmps }))
                {
                    // Only these three values are copied; the lambdas always come from the fresh
                    // entry. If the saved data has duplicate keys, the later saved entry wins
                    // because it is assigned last. For an entry with a query lambda, the saved
                    // ResStr is only a starting value: SIDA_DATA, for example, continues counting
                    // from the saved hex number.
                    ca.file.ErrCode = ca.tmps.ErrCode;
                    ca.file.ResStr = ca.tmps.ResStr;
                    ca.file.ReturnsError = ca.tmps.ReturnsError;
                }
                // The same view model is returned on both paths, with commands registered and
                // SiTypes set.
                return empVm;
            }
        }

        /// <summary>
        /// 命令集情報を保存する
        /// </summary>
        /// <param name="emurateParams"></param>
        public static void SaveEmuCommands(EmurateParams emurateParams)
        {
            // Serializes the given parameters into the same folder LoadEmuCommands reads, so the
            // next load picks up the values as they are at the moment of saving.
            Serializer<EmurateParams>.DefaultPath = FolderUtil.GetUserSettingFolder();
            var ser = new Serializer<EmurateParams>(emurateParams);
            ser.Save();
        }
    }
}
