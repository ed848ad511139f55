using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    /// <summary>
    /// 環境制御パラメーターに書かれた計算式 (ラムダ式の文字列) を式木にする。
    /// </summary>
    public static class CodeDom
    {
        /// <summary>
        /// "x =&gt; 1.02 * x + 0.3" や "(t, c) =&gt; t + c / 10" の形の文字列を、引数と結果が double の
        /// Expression&lt;Func&lt;double, ..., double&gt;&gt; にする。本体は C# の式 (Math.Pow なども可)。
        /// </summary>
        public static LambdaExpression GetExpressionFrom(string lambda)
        {
            int arrow = lambda.IndexOf("=>", StringComparison.Ordinal);
            if (arrow < 0)
            {
                throw new FormatException("Not a lambda expression: " + lambda);
            }
            var parameters = lambda.Substring(0, arrow).Trim().TrimStart('(').TrimEnd(')').Split(',')
                .Select(name => name.Trim()).Where(name => name.Length > 0)
                .Select(name => Expression.Parameter(typeof(double), name)).ToArray();
            return DynamicExpressionParser.ParseLambda(parameters, typeof(double), lambda.Substring(arrow + 2));
        }
    }
}
