/*
 * Holds three image-viewer preferences, converts them to and from one XML element, and decides
 * which mouse button drives image moving. The static helpers take the button choice as a bool,
 * with true meaning left. The instance overloads pass IsMoveWithLeftButton into those helpers, so
 * viewer code can test WPF mouse events against the saved setting without branching itself. All
 * three attributes are required on read.
 */
using System;
using System.Xml.Linq;
using System.Windows.Input;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    [Serializable]
    public class ImageViewerParameter : ICloneable
    {
        public const string Element_Name = "ImageViewerParameter";

        /// <summary> イメージビュワーのZ-Stackを並び替えする </summary>
        private bool isOrderByDescendingZStack = true;
        /// <summary>
        /// Initialized true, but GenDefault sets it false, so new and GenDefault disagree on
        /// Z-stack ordering.
        /// </summary>
        public bool IsOrderByDescendingZStack { get => this.isOrderByDescendingZStack; set => this.isOrderByDescendingZStack = value; }
        /// <summary> 画像移動操作を左クリックアンドドラッグにする/右クリックアンドドラッグにする </summary>
        private bool isMoveWithLeftButton = true;
        /// <summary> ダブルクリックで、サムネイルが個別表示ウィンドウへ送られるようにする </summary>
        private bool isPreviewWithDoubleClick = true;
        public bool IsMoveWithLeftButton { get => this.isMoveWithLeftButton; set => this.isMoveWithLeftButton = value; }
        public bool IsPreviewWithDoubleClick { get => this.isPreviewWithDoubleClick; set => this.isPreviewWithDoubleClick = value; }

        #region XML

        public static ImageViewerParameter GetInstance(XElement element)
        {
            ImageViewerParameter instance = new ImageViewerParameter();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + "IsOrderByDescendingZStack", IsOrderByDescendingZStack);
            element.SetAttributeValue(ns + "IsMoveWithLeftButton", IsMoveWithLeftButton);
            element.SetAttributeValue(ns + "IsPreviewWithDoubleClick", IsPreviewWithDoubleClick);
            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // A missing attribute makes any of these bool casts throw.
            IsOrderByDescendingZStack = (bool)element.Attribute(ns + "IsOrderByDescendingZStack");
            IsMoveWithLeftButton = (bool)element.Attribute(ns + "IsMoveWithLeftButton");
            IsPreviewWithDoubleClick = (bool)element.Attribute(ns + "IsPreviewWithDoubleClick");
        }
        #endregion
        /// <summary>
        /// Unlike the field initializers, this turns Z-stack ordering off, and it lets the caller
        /// choose the move button.
        /// </summary>
        public static ImageViewerParameter GenDefault(bool isMoveWithLeftButton = true)
        {
            var value = new ImageViewerParameter()
            {
                IsOrderByDescendingZStack = false,
                IsMoveWithLeftButton = isMoveWithLeftButton,
                IsPreviewWithDoubleClick = true
            };
            return value;
        }

        /// <summary>
        /// Reads the live state of the chosen button from any mouse event, e.g. isLeft false
        /// returns args.RightButton whether or not that button raised the event.
        /// </summary>
        public static MouseButtonState GetTargetMouseButtonState(MouseEventArgs args, bool isLeft)
        {
            if (!isLeft)
            {
                return args.RightButton;
            }
            else
            {
                return args.LeftButton;
            }
        }

        /// <summary>
        /// Only an event raised by the chosen button can match. An event from another button
        /// returns false even when its state equals targetState, e.g. a right-button press with
        /// isLeft true gives false.
        /// </summary>
        private static bool CheckStateOfTargetMouseButton(MouseButtonEventArgs args, MouseButtonState targetState, bool isLeft)
        {
            if (isLeft && args.ChangedButton == MouseButton.Left)
            {
                return args.ButtonState == targetState;
            }
            if (!isLeft && args.ChangedButton == MouseButton.Right)
            {
                return args.ButtonState == targetState;
            }
            return false;
        }

        /// <summary>
        /// True only on the down event of the chosen button. Middle and extra buttons always give
        /// false.
        /// </summary>
        public static bool IsTargetMouseButtonPressed(MouseButtonEventArgs args, bool isLeft)
        {
            return CheckStateOfTargetMouseButton(args, MouseButtonState.Pressed, isLeft);
        }

        public static bool IsTargetMouseButtonReleased(MouseButtonEventArgs args, bool isLeft)
        {
            return CheckStateOfTargetMouseButton(args, MouseButtonState.Released, isLeft);
        }


        /// <summary>
        /// These overloads route through the static helpers with the current IsMoveWithLeftButton,
        /// so changing that property takes effect on the next event.
        /// </summary>
        public MouseButtonState GetTargetMouseButtonState(MouseEventArgs args)
        {
            return GetTargetMouseButtonState(args, this.IsMoveWithLeftButton);
        }

        public bool IsTargetMouseButtonPressed(MouseButtonEventArgs args)
        {
            return IsTargetMouseButtonPressed(args, this.IsMoveWithLeftButton);
        }

        public bool IsTargetMouseButtonReleased(MouseButtonEventArgs args)
        {
            return IsTargetMouseButtonReleased(args, this.IsMoveWithLeftButton);
        }

        #region ICloneable メンバー

        /// <summary>
        /// The member-wise copy is independent because all fields are bools.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone() as ImageViewerParameter;
        }

        #endregion
    }
}
