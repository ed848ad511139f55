using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using LsRes = Welbetor.LS.ICM.LocalizeResource.Properties.Resources;

namespace Welbetor.LS.ICM.OperationWindowICM.Converters
{
  /// <summary>
  /// Maps a value to a step index over piecewise-linear segments. Points must be ascending,
  /// Resolution must hold one fewer entry, and both must be set before use.
  /// </summary>
  [System.Windows.Data.ValueConversion(typeof(int), typeof(double))]
  public class LinearedGammaValueConverterInt : IValueConverter
  {
    /// <summary> 最大値 </summary>
    public int Max { get; set; } = 100;
    /// <summary> 最小値 </summary>
    public int Min { get; set; } = 0;
    /// <summary> 最小値をステップ化した時の値 </summary>
    private int StepMin = 0;
    /// <summary> 最大値をステップ化した時の値 </summary>
    private int StepMax
    {
      // 変曲点の各区間のステップ数を合計する
      get
      {
        int count = 0;
        for (int i = 0; i < Points.Count - 1; i++)
        {
          // Integer division drops any remainder. E.g. Points {0,50,100} and Resolution {1,5} give
          // 50 + 10 = 60 steps.
          count += (Points[i + 1] - Points[i]) / Resolution[i];
        }
        return count;
      }
    }

    /// <summary> 変曲点 </summary>
    public List<int> Points;
    /// <summary> 変曲点同士の解像度 </summary>
    public List<int> Resolution;

    /// <summary>
    /// 指定した値をガンマ変換する
    /// </summary>
    /// <param name="input">変換する値（Value)</param>
    /// <returns>ステップ化した値</returns>
    int Conv(int input)
    {

      int result = -1;
      int start = StepMin;
      // Returns the first step i whose ConvBack(i + 1) is above input. With the example above,
      // Conv(75) = 55. Inputs at or above ConvBack(StepMax), here 100, give StepMax.
      for (int i = 0; i < StepMax; i++)
      {
        int end = ConvBack(i + 1);
        if (start <= input && input < end)
        {
          result = i;
          break;
        }
      }
      // 最大値以降は最大値として設定する
      if (result == -1)
      {
        result = StepMax;
      }
      return result;

    }

    /// <summary>
    /// 変換した値から元の値を返す
    /// </summary>
    /// <param name="input">元に戻す値</param>
    /// <returns>元の値</returns>
    int ConvBack(int input)
    {
      // Min and Max are used only outside the step range. Inside it, the result comes from Points.
      if (input < StepMin)
      {
        return Min;
      }
      else if (input > StepMax)
      {
        return Max;
      }
      int start_resolution = -1;
      int counter = 0;
      int position = 0;
      int width = 0;
      for (int i = 0; i < Points.Count; i++)
      {
        // pointの要素数はresolutionよりも1個大きい
        if (i == Points.Count - 1)
        {
          start_resolution = i - 1;
          position = width;
          break;
        }

        width = (Points[i + 1] - Points[i]) / Resolution[i];

        if (counter <= input && input < counter + width)
        {
          start_resolution = i;
          position = input - counter;
          break;
        }
        counter += width;
      }
      int step = Resolution[start_resolution];
      int start_point = Points[start_resolution];

      // E.g. ConvBack(55): segment 1 starts at step 50, so position is 5 and the result is 5 * 5 +
      // 50 = 75.
      return step * position + start_point;
    }

    /// <summary>
    /// ガンマ変換を行う
    /// </summary>
    /// <param name="value">変換前の値</param>
    /// <param name="targetType">引数Valueの型</param>
    /// <param name="parameter">never use</param>
    /// <param name="culture">never use</param>
    /// <returns>変換後の値 0.0～1.0</returns>
    /// <remarks>gammaテーブルより、線形に描画したい値を計算し直す</remarks>

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      ParameterCheck();
      int val = (int)value;
      // Gives a fraction of StepMax from 0 to 1, e.g. Conv(75) / 60 ≈ 0.92.
      return (double)Conv(val) / StepMax;
    }

    /// <summary>
    /// 逆ガンマ変換を行う
    /// </summary>
    /// <param name="value">逆変換する値</param>
    /// <param name="targetType">Value引数の返し先の型</param>
    /// <param name="parameter">never use</param>
    /// <param name="culture">never use</param>
    /// <returns>変換後の値。arg*StepMax して切り捨てを行う</returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      ParameterCheck();
      // 逆ガンマ変換後の値はdoubleなのでどちらにしても切り捨てになる
      int val = (int)((double)value * StepMax);
      // E.g. 0.5 * 60 = 30, and ConvBack(30) = 30 in the first segment.
      return ConvBack(val);
    }

    void ParameterCheck()
    {
    }
  }
}
