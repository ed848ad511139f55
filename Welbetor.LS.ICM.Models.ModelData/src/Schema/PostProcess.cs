using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;
using System.Diagnostics;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ポスト（非同期）プロセスの基底クラス。
    /// </summary>
    [Serializable]
    public abstract class PostProcess : ICloneable
    {
        /// <summary>
        /// XMLエレメントの名前。
        /// </summary>
        public const string Element_Name = "PostProcess";

        /// <summary>
        /// 正しい設定かどうか
        /// </summary>
        private bool isValid = true;

        /// <summary>
        /// 撮影後同期待ち
        /// </summary>
        private bool isSynchronizationWaiting = true;

        /// <summary>
        /// 型の種類に応じて、測定データのクローズ方法を取得する。
        /// </summary>
        /// <returns></returns>
        public abstract bool IsCloseMeasurementData();

        /// <summary>
        /// ジョブ開始メッセージを生成する。
        /// </summary>
        /// <returns></returns>
        public abstract string ToJobStartMessage();

        /// <summary>
        /// 前回起動時からバージョンアップしている場合のアップデート。
        /// </summary>
        public abstract void UpdateOfPastMode();

        /// <summary>
        /// XElement を取得する
        /// </summary>
        /// <returns></returns>
        public abstract XElement GetElement();

        /// <summary>
        /// クローンを作る
        /// </summary>
        /// <returns></returns>
        public abstract object Clone();

        /// <summary>
        /// 正しい設定かどうかの取得、設定を行います。
        /// </summary>
        public bool IsValid
        {
            get { return isValid; }
            set { isValid = value; }
        }

        /// <summary>
        /// このポストプロセスを有効(実行する)/無効にします。
        /// </summary>
        public void ChangeValidPostProcess(bool isValid)
        {
            this.IsValid = isValid;
        }

        /// <summary>
        /// 撮影後同期待ちの取得、設定を行います。
        /// </summary>
        public bool IsSynchronizationWaiting
        {
            get { return isSynchronizationWaiting; }
            set { isSynchronizationWaiting = value; }
        }

        /// <summary>
        /// 撮影後同期待ちの取得を行います。
        /// </summary>
        /// <returns>撮影後同期待ち</returns>
        public virtual bool GetIsSynchronizationWaiting()
        {
            return this.IsSynchronizationWaiting;
        }

        /// <summary>
        /// ポストプロセスの具象を取得する。
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static PostProcess GetInstance(XElement element)
        {
            // An element named with the base name itself gives no concrete type, so null is
            // returned rather than trying to create the abstract class.
            if (element.Name.LocalName == Element_Name) return null;

            PostProcess process = null;

            // The concrete type is found by joining this namespace with the element's local name.
            // For example, an element named X becomes the type
            // "Welbetor.LS.ICM.Models.ModelData.Schema.X".
            try
            {
                // If the name matches no type, or a required attribute is missing, the exception
                // is caught below. Callers then get null, never an exception.
                process = (PostProcess)Activator.CreateInstance(Type.GetType(typeof(PostProcess).Namespace + "." + element.Name.LocalName));
                process.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("PostProcess load error:" + ex.Message);
                process = null;
            }

            return process;
        }

        /// <summary>
        /// XElement に値をセットする
        /// </summary>
        /// <param name="element"></param>
        /// <param name="ns"></param>
        protected virtual void SetValuesToXElement(XElement element, XNamespace ns)
        {
            // These two flags are shared by every post-process type. Subclasses that override this
            // method should call the base so the flags are written.
            element.SetAttributeValue(ns + "IsValid", IsValid);
            element.SetAttributeValue(ns + "IsSynchronizationWaiting", IsSynchronizationWaiting);
        }

        /// <summary>
        /// XElement から値を取得する
        /// </summary>
        /// <param name="element"></param>
        /// <param name="ns"></param>
        protected virtual void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // Both attributes are required: the explicit bool cast throws when one is missing, and
            // GetInstance turns that failure into a null result.
            this.IsValid = (bool)element.Attribute(ns + "IsValid");
            this.IsSynchronizationWaiting = (bool)element.Attribute(ns + "IsSynchronizationWaiting");
        }

        /// <summary>
        /// ポストプロセスに値をセットする
        /// </summary>
        /// <param name="process"></param>
        protected virtual void SetValue(PostProcess process)
        {
            // Copies the base flags onto another instance. Subclass Clone implementations can use
            // this to carry IsValid and IsSynchronizationWaiting across.
            process.IsValid = this.IsValid;
            process.IsSynchronizationWaiting = this.IsSynchronizationWaiting;
        }
    }
}
