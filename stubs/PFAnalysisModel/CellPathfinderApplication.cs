// Stand-in for the CellPathfinder analysis program itself (a separate program that no file
// holds): the main program asks whether it is installed, opens a measurement (and an analysis of
// it, or a protocol to edit) in its window, and asks it to let go of a measurement before the
// measurement's folder is deleted. This stand-in answers as a CellPathfinder that is not
// installed, so each request fails with that message. Only the members that the program calls
// are here.
using System;

namespace Welbetor.LS.PFAnalysis.Model
{
    /// <summary>
    /// Access to the installed CellPathfinder program. This stand-in finds none installed.
    /// </summary>
    public class CellPathfinderApplication
    {
        public const string Not_Installed = "CellPathfinder is not installed.";

        public static CellPathfinderApplication Instance { get; } = new CellPathfinderApplication();

        public bool IsInstalled { get { return false; } }

        /// <summary>
        /// Opens the measurement folder in CellPathfinder's window, with the analysis folder and the
        /// protocol file when given (isEditProtocol: to edit the protocol); with wait it returns
        /// when the window is closed. Answers whether it opened, and why not.
        /// </summary>
        public Tuple<bool, string> OpenWindow(string measurementFolderPath, string analysisFolderName, string protocolPath, bool isEditProtocol, bool wait)
        {
            return Tuple.Create(false, Not_Installed);
        }

        /// <summary>Closes the measurement in CellPathfinder, so that its folder can be deleted.</summary>
        public Tuple<bool, string> CloseMeasurement(string measurementFolderPath)
        {
            return Tuple.Create(false, Not_Installed);
        }
    }
}
