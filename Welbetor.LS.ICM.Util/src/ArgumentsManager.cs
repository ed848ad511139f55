/*
 * Turns a string array of command-line arguments into a model of type T in two passes. The first
 * pass pairs each recognized switch with the plain arguments after it and records unrecognized
 * input as ArgumentException entries in the model's ExceptionList. The second pass calls each
 * switch's SetAction in the order the switches appeared. Callers fill ArgumentInfoList with switch
 * definitions before calling ReadArguments, and ArgumentsManagerCreator only builds an empty
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// コマンドライン引数の解析結果の基底クラス
    /// </summary>
    public class ArgumentModel
    {
        /// <summary>
        /// 解析中に見つかった引数の誤り
        /// </summary>
        public List<Exception> ExceptionList { get; } = new List<Exception>();
    }

    /// <summary>
    /// 引数(スイッチ)1つの定義
    /// </summary>
    /// <typeparam name="T">解析結果の型</typeparam>
    public class ArgumentInfo<T> where T : ArgumentModel
    {
        /// <param name="name">スイッチ名("/"または"-"を除く)</param>
        /// <param name="parameterCount">スイッチに続くパラメータの数</param>
        /// <param name="setAction">スイッチを解析結果に反映する処理</param>
        public ArgumentInfo(string name, int parameterCount, Action<T, ArgumentValue<T>> setAction)
        {
            Name = name;
            ParameterCount = parameterCount;
            SetAction = setAction;
        }

        public string Name { get; }

        public int ParameterCount { get; }

        public Action<T, ArgumentValue<T>> SetAction { get; }
    }

    /// <summary>
    /// コマンドラインに現れたスイッチ1つと、それに続くパラメータ
    /// </summary>
    /// <typeparam name="T">解析結果の型</typeparam>
    public class ArgumentValue<T> where T : ArgumentModel
    {
        public ArgumentValue(ArgumentInfo<T> info, string switchText)
        {
            Info = info;
            SwitchText = switchText;
        }

        public ArgumentInfo<T> Info { get; }

        public string SwitchText { get; }

        public List<string> Param { get; } = new List<string>();

        public override string ToString()
        {
            // Rebuilds the fragment as typed, e.g. switch "/S83" with parameter "0" gives "/S83
            // 0".
            return string.Join(" ", new[] { SwitchText }.Concat(Param));
        }
    }

    /// <summary>
    /// コマンドライン引数を解析する
    /// </summary>
    /// <typeparam name="T">解析結果の型</typeparam>
    public class ArgumentsManager<T> where T : ArgumentModel, new()
    {
        public List<ArgumentInfo<T>> ArgumentInfoList { get; } = new List<ArgumentInfo<T>>();

        /// <summary>
        /// "/"または"-"で始まる引数をスイッチとし、次のスイッチまでの引数をそのパラメータとする。
        /// スイッチ名は大文字小文字を区別しない。未定義のスイッチやスイッチの前のパラメータは
        /// ExceptionListに入れる。
        /// </summary>
        public T ReadArguments(string[] args)
        {
            var model = new T();
            var values = new List<ArgumentValue<T>>();
            ArgumentValue<T> current = null;
            // A null array is read as empty, so the result is a fresh model with no errors.
            foreach (var arg in args ?? new string[0])
            {
                // The length test makes a lone "/" or "-" a plain argument rather than a switch
                // with an empty name.
                if (arg.Length > 1 && (arg[0] == '/' || arg[0] == '-'))
                {
                    var name = arg.Substring(1);
                    // If two definitions share a name (ignoring case), the first one in the list
                    // wins.
                    var info = ArgumentInfoList.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (info == null)
                    {
                        model.ExceptionList.Add(new ArgumentException("Unknown Arg:" + arg));
                        // Clearing current also makes the parameters after an unknown switch into
                        // errors, so they never attach to the switch before it: "/A x /Bad y"
                        // gives A the parameter x and reports both "/Bad" and "y".
                        current = null;
                        continue;
                    }
                    current = new ArgumentValue<T>(info, arg);
                    // A switch given twice yields two values, and its SetAction runs twice with
                    // the later one last.
                    values.Add(current);
                }
                else if (current != null)
                {
                    current.Param.Add(arg);
                }
                else
                {
                    model.ExceptionList.Add(new ArgumentException("Unknown Arg:" + arg));
                }
            }

            // SetActions run only after the whole scan, so each value has its full Param list;
            // entries in ExceptionList do not stop them.
            foreach (var value in values)
            {
                value.Info.SetAction(model, value);
            }
            return model;
        }
    }

    /// <summary>
    /// 引数管理機能を生成する
    /// </summary>
    /// <typeparam name="T">解析結果の型</typeparam>
    public static class ArgumentsManagerCreator<T> where T : ArgumentModel, new()
    {
        public static ArgumentsManager<T> Create()
        {
            return new ArgumentsManager<T>();
        }
    }
}
