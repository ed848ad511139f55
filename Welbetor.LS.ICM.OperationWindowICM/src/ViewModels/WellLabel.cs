/*
 * Holds the label data for one well: its row and column, a well number and an enabled flag, with
 * WellName built from a row letter code and the column number.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    #region Helpers
    public class WellLabel
    {
        public WellLabel(int col, int row, int wellNumber, bool isEnabled)
        {
            this.Row = row;
            this.Col = col;
            this.IsEnabled = isEnabled;
            this.WellNumber = wellNumber;
        }

        public string WellName
        { 
            get 
            {
                // Index 0 is empty, so row 1 maps to "A"; for example, row 2, column 5 gives "B5"
                // and row 27 gives "AA5". The table ends at "AL" (row 38), and any larger row
                // throws IndexOutOfRangeException.
                return RowNames[Row] + Col;
            }
        }

        public int Row { get; set; }
        
        public int Col { get; set; }
        
        public bool IsEnabled { get; set; }

        public int WellNumber { get; set; }
        
        static string[] RowNames = { "","A","B","C","D","E","F","G","H","I","J","K","L","M","N","O","P","Q","R","S","T","U","V","W","X","Y","Z"
                                   ,"AA","AB","AC","AD","AE","AF","AG","AH","AI","AJ","AK","AL"}; //10倍対物で26行使うことはない想定
    }

    #endregion // Helpers
}
