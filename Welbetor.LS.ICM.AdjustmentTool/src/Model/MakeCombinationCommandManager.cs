/*
 * Seeds a folder named AdjustCommand under the given application folder with default text files.
 * Each file name labels a command set, and each line holds one comma-separated command string.
 * GetDefalutICM and GetDefalutCV1000 build different sets into the same folder, both through
 * MakeCommand. Both do nothing once the folder exists, so whichever runs first decides the
 * contents, and files in an existing folder are never rewritten. GetFolder is the one place the
 * folder path is derived.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    /// <summary>
    /// Plain data holder that pairs a name with its command lines, as public fields with no
    /// validation.
    /// </summary>
    public class CombinationCommand
    {
        public string Name;
        public List<string> Commands;
    }

    public class MakeCombinationCommandManager
    {
        /// <summary>
        /// Pure path join with no file-system access; for an appFolder X the result is
        /// X\AdjustCommand.
        /// </summary>
        public static string GetFolder(string appFolder)
        {
            return Path.Combine(appFolder, "AdjustCommand");
        }

        public static void GetDefalutICM(string appFolder)
        {
            // The check looks only at the folder, not its files. An existing but empty folder gets
            // no defaults, and deleting the folder is the way to have them written again.
            string folder = GetFolder(appFolder);
            if (Directory.Exists(folder))
            {
                return;
            }
            Directory.CreateDirectory(folder);

            // Each ON/OFF pair shares an index in its second field: 1 for the 405 files, then 2, 3
            // and 4 for the following pairs. Each ON file also ends with an FW_POS line whose last
            // field follows the same numbering, and the matching OFF file sets the other values
            // back to 0.
            MakeCommand(Path.Combine(folder, "405-ON.txt"), new List<string>() {
                "BC_INTENSITY,1,20",
                "BC_SH,1,1",
                "FW_POS,1,1" });

            MakeCommand(Path.Combine(folder, "405-OFF.txt"), new List<string>() {
                "BC_INTENSITY,1,0",
                "BC_SH,1,0" });

            MakeCommand(Path.Combine(folder, "488-ON.txt"), new List<string>() {
                "BC_INTENSITY,2,20",
                "BC_SH,2,1",
                "FW_POS,1,2" });

            MakeCommand(Path.Combine(folder, "488-OFF.txt"), new List<string>() {
                "BC_INTENSITY,2,0",
                "BC_SH,2,0" });

            MakeCommand(Path.Combine(folder, "561-ON.txt"), new List<string>() {
                "BC_INTENSITY,3,20",
                "BC_SH,3,1",
                "FW_POS,1,3" });

            MakeCommand(Path.Combine(folder, "561-OFF.txt"), new List<string>() {
                "BC_INTENSITY,3,0",
                "BC_SH,3,0" });

            MakeCommand(Path.Combine(folder, "640-ON.txt"), new List<string>() {
                "BC_INTENSITY,4,20",
                "BC_SH,4,1",
                "FW_POS,1,4" });

            MakeCommand(Path.Combine(folder, "640-OFF.txt"), new List<string>() {
                "BC_INTENSITY,4,0",
                "BC_SH,4,0" });

            // The BF files use their own command names, and BF-ON ends with FW_POS,1,5, the next
            // number after the four ON files above.
            MakeCommand(Path.Combine(folder, "BF-ON.txt"), new List<string>() {
                "BF_POWER,1,1",
                "BF_INTENSITY,1,50",
                "FW_POS,1,5" });

            MakeCommand(Path.Combine(folder, "BF-OFF.txt"), new List<string>() {
                "BF_POWER,1,0",
                "BF_INTENSITY,1,0" });

            // Entries ending in ? appear in the files whose names begin with Check. The stage,
            // lens and origin files that follow hold a single command or a short pair.
            MakeCommand(Path.Combine(folder, "Check a current position of the XYZ stage.txt"), new List<string>() {
                "ST_MOVE,1,?",
                "ST_MOVE,2,?",
                "ZM_MOVE,1,?" });

            MakeCommand(Path.Combine(folder, "Move to the center position of the XY Stage.txt"), new List<string>() {
                "ST_POS,0,1" });

            MakeCommand(Path.Combine(folder, "Move a position of the XY stage.txt"), new List<string>() {
                "ST_MOVE,0,0,0" });

            MakeCommand(Path.Combine(folder, "Move to the origin of the XY stage.txt"), new List<string>() {
                "ST_POS,0,0" });

            MakeCommand(Path.Combine(folder, "Move the Z stage under the lens changer.txt"), new List<string>() {
                "ZM_POS,1,1" });

            MakeCommand(Path.Combine(folder, "Move a position of the Z stage.txt"), new List<string>() {
                "ZM_MOVE,1,0" });

            MakeCommand(Path.Combine(folder, "Move to the origin of the Z stage.txt"), new List<string>() {
                "ZM_POS,1,0" });

            MakeCommand(Path.Combine(folder, "Change to the lens-position 1.txt"), new List<string>() {
                "ZM_POS,1,1",
                "LC_POS,1,1" });

            // Six indexed lines here against four in the CV1000 set, and two TC_CURRTEMP lines
            // against a much longer CV1000 list, so the two default sets are not interchangeable.
            MakeCommand(Path.Combine(folder, "Check the observable Z-origin of the objective lens.txt"), new List<string>() {
                "SYS_OBJOBSPULSE,1,?",
                "SYS_OBJOBSPULSE,2,?",
                "SYS_OBJOBSPULSE,3,?",
                "SYS_OBJOBSPULSE,4,?",
                "SYS_OBJOBSPULSE,5,?",
                "SYS_OBJOBSPULSE,6,?" });

            MakeCommand(Path.Combine(folder, "Check the monitoring value of the temperature controller.txt"), new List<string>() {
                "TC_CURRTEMP,1,?",
                "TC_CURRTEMP,2,?" });

            MakeCommand(Path.Combine(folder, "Check the firmware-version.txt"), new List<string>() {
                "SYS_VER,1,?",
                "ST_VER,1,?",
                "ST_VER,2,?",
                "UB_VER,1,?" });
        }

        /// <summary>
        /// Most file names match GetDefalutICM, but the contents differ. Each ON/OFF file adds a
        /// BC_POWER line before the intensity line, ON intensity is 100 rather than 20, there is no
        /// 640 pair, and BF-ON uses FW_POS,1,2 rather than 5.
        /// </summary>
        public static void GetDefalutCV1000(string appFolder)
        {
            string folder = GetFolder(appFolder);
            // Shares the folder and the early return with GetDefalutICM, so calling both leaves
            // only the files of whichever ran first.
            if (Directory.Exists(folder))
            {
                return;
            }
            Directory.CreateDirectory(folder);

            MakeCommand(Path.Combine(folder, "405-ON.txt"), new List<string>() {
                "BC_POWER,1,1",
                "BC_INTENSITY,1,100",
                "BC_SH,1,1",
                "FW_POS,1,1" });

            MakeCommand(Path.Combine(folder, "405-OFF.txt"), new List<string>() {
                "BC_POWER,1,0",
                "BC_INTENSITY,1,0",
                "BC_SH,1,0" });

            MakeCommand(Path.Combine(folder, "488-ON.txt"), new List<string>() {
                "BC_POWER,2,1",
                "BC_INTENSITY,2,100",
                "BC_SH,2,1",
                "FW_POS,1,2" });

            MakeCommand(Path.Combine(folder, "488-OFF.txt"), new List<string>() {
                "BC_POWER,2,0",
                "BC_INTENSITY,2,0",
                "BC_SH,2,0" });

            // In this set, only the 561-ON file carries a BCND_POS line in addition to its BC_ and
            // FW_POS lines.
            MakeCommand(Path.Combine(folder, "561-ON.txt"), new List<string>() {
                "BC_POWER,3,1",
                "BC_INTENSITY,3,100",
                "BC_SH,3,1",
                "BCND_POS,3,100",
                "FW_POS,1,3" });

            MakeCommand(Path.Combine(folder, "561-OFF.txt"), new List<string>() {
                "BC_POWER,3,0",
                "BC_INTENSITY,3,0",
                "BC_SH,3,0" });

            MakeCommand(Path.Combine(folder, "BF-ON.txt"), new List<string>() {
                "BF_POWER,1,1",
                "BF_INTENSITY,1,50",
                "FW_POS,1,2" });

            MakeCommand(Path.Combine(folder, "BF-OFF.txt"), new List<string>() {
                "BF_POWER,1,0",
                "BF_INTENSITY,1,0" });

            MakeCommand(Path.Combine(folder, "Check a current position of the XYZ stage.txt"), new List<string>() {
                "ST_MOVE,1,?",
                "ST_MOVE,2,?",
                "ZM_MOVE,0,?" });

            MakeCommand(Path.Combine(folder, "Move to the center position of the XY Stage.txt"), new List<string>() {
                "ST_POS,0,1" });

            MakeCommand(Path.Combine(folder, "Move a position of the XY stage.txt"), new List<string>() {
                "ST_MOVE,0,0,0" });

            MakeCommand(Path.Combine(folder, "Move to the origin of the XY stage.txt"), new List<string>() {
                "ST_POS,0,0" });

            MakeCommand(Path.Combine(folder, "Move the Z stage under the lens changer.txt"), new List<string>() {
                "ZM_POS,0,1" });

            MakeCommand(Path.Combine(folder, "Move a position of the Z stage.txt"), new List<string>() {
                "ZM_MOVE,0,0" });

            MakeCommand(Path.Combine(folder, "Move to the origin of the Z stage.txt"), new List<string>() {
                "ZM_POS,0,0" });

            // The lens position here uses MSREV_POS instead of the ZM_POS and LC_POS pair in the
            // ICM set, and a matching origin file exists only in this set.
            MakeCommand(Path.Combine(folder, "Change to the lens-position 1.txt"), new List<string>() {
                "MSREV_POS,0,1" });

            MakeCommand(Path.Combine(folder, "Move to the origin of the lens changer.txt"), new List<string>() {
                "MSREV_POS,0,0" });

            MakeCommand(Path.Combine(folder, "Check the observable Z-origin of the objective lens.txt"), new List<string>() {
                "SYS_OBJOBSPULSE,1,?",
                "SYS_OBJOBSPULSE,2,?",
                "SYS_OBJOBSPULSE,3,?",
                "SYS_OBJOBSPULSE,4,?" });

            // This is the longest list: indexed lines for several TC_ names and SI_CURRCO2,
            // followed by WAIT,3000 and CLEAR. MakeCommand writes all of them verbatim, like every
            // other line.
            MakeCommand(Path.Combine(folder, "Check the monitoring value of the temperature controller.txt"), new List<string>() {
                "TC_CURRTEMP,1,?",
                "TC_CURRTEMP,2,?",
                "TC_CURRTEMP,3,?",
                "TC_CURRTEMP,4,?",
                "TC_CURRTEMP,5,?",
                "TC_CURRTEMP,6,?",
                "TC_CURRTEMP,7,?",
                "TC_CURRTEMP,8,?",
                "TC_CURRTEMP,9,?",
                "TC_CURRTEMP,10,?",
                "TC_CURRTEMP,11,?",
                "TC_CURRTEMP,12,?",
                "TC_CURRTEMP,13,?",
                "TC_CURRTEMP,14,?",
                "TC_DACTRLRATE,1,?",
                "TC_DACTRLRATE,2,?",
                "TC_DACTRLRATE,3,?",
                "TC_DACTRLRATE,4,?",
                "TC_DACTRLRATE,5,?",
                "TC_SSCTRLRATE,1,?",
                "TC_DATRGTTEMP,1,?",
                "TC_DATRGTTEMP,2,?",
                "TC_DATRGTTEMP,3,?",
                "TC_DATRGTTEMP,4,?",
                "TC_DATRGTTEMP,5,?",
                "TC_SSTRGTTEMP,1,?",
                "SI_CURRCO2,1,?",
                "WAIT,3000",
                "CLEAR" });

            // The firmware lines mix indices 0, 1 and 2 in the second field, and ST_VER and PT_VER
            // each appear twice, with indices 1 and 2.
            MakeCommand(Path.Combine(folder, "Check the firmware-version.txt"), new List<string>() {
                "SYS_VER,0,?",
                "ST_VER,1,?",
                "ZM_VER,2,?",
                "MSREV_VER,0,?",
                "FW_VER,0,?",
                "PT_VER,1,?",
                "ST_VER,2,?",
                "PT_VER,2,?" });
        }

        /// <summary>
        /// Creates or replaces fileName (append is false) and writes each command on its own line
        /// in list order as UTF-8. An empty list gives an empty file.
        /// </summary>
        public static void MakeCommand(string fileName, List<string> commands)
        {
            StreamWriter sw = new StreamWriter(fileName, false, Encoding.GetEncoding("UTF-8"));
            foreach (var command in commands)
            {
                sw.WriteLine(command);
            }

            sw.Close();
        }
    }
}
