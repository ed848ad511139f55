/*
 * Hosts a XamDockManager whose panes are identified by header text equal to a DockManagerContent
 * member name. The pane content comes from the GetFrameworkElement callback, which must be set
 * before Initialize or ChangeVisibility runs. Initialize first restores the saved layout from the
 * user setting folder, then gives each pane fresh content. ChangeVisibility creates panes that are
 * requested but missing, then shows the requested existing panes and collapses the others.
 * LayoutSave writes the current layout to the same file that LayoutRead loads.
 */
using Infragistics.Windows.Controls;
using Infragistics.Windows.DockManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Views.InfragisticsView.Controls
{
    /// <summary>
    /// MyDockManager.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MyDockManager : UserControl
    {
        public MyDockManager()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Maps a content kind to the element placed in its pane; it is called once for each pane
        /// in Initialize and once for each missing pane in ChangeVisibility.
        /// </summary>
        public Func<DockManagerContent, System.Windows.FrameworkElement> GetFrameworkElement { get; set; }


        public void Initialize()
        {
            // The layout is loaded before the loop, so the panes visited are those restored from
            // the file. Their saved content is then replaced by new elements.
            LayoutRead();
            foreach (var pane in xamDockManager1.GetPanes(PaneNavigationOrder.VisibleOrder).ToList())
            {
                // Closing removes the pane instead of hiding it, so HasViewr no longer finds it
                // and a later ChangeVisibility builds a new one.
                pane.CloseAction = PaneCloseAction.RemovePane;

                // Enum.Parse throws ArgumentException when a header is not a DockManagerContent
                // name, which stops the rest of the loop.
                DockManagerContent content = (DockManagerContent)System.Enum.Parse(typeof(DockManagerContent), pane.Header.ToString());
                pane.Content = GetFrameworkElement(content);
                // FeatureTable starts collapsed even when the saved layout had it visible.
                if (content == DockManagerContent.FeatureTable) pane.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        public void ChangeVisibility(List<DockManagerContent> parameters)
        {
            // This snapshot is taken before any panes are added below, so panes created by
            // MakeViewer are not in it and keep the state they were created with.
            var panes = xamDockManager1.GetPanes(PaneNavigationOrder.ActivationOrder).ToList();

            var temp = panes.Select(item =>
                        (DockManagerContent)System.Enum.Parse(typeof(DockManagerContent), item.Header.ToString())
                        ).ToList();
            // view 가 없는 CHart에대해서 채워줌
            foreach (DockManagerContent type in parameters)
            {
                var temptype = type.ToString();
                // HasViewr also makes an existing pane visible and activates it, so each requested
                // pane that already exists is shown here.
                if (!HasViewr(temptype))
                {
                    System.Windows.FrameworkElement view = GetFrameworkElement(type);
                    MakeViewer(temptype, view);
                }
            }
            // visible 여부 조정
            foreach (var i in panes)
            {
                DockManagerContent type = (DockManagerContent)System.Enum.Parse(typeof(DockManagerContent), i.Header.ToString());
                // For example, with parameters A and B and existing panes A and C, pane A is
                // visible, C is collapsed and B was created in the previous loop.
                if (parameters.Contains(type))
                    i.Visibility = System.Windows.Visibility.Visible;
                else
                    i.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 전달된 Viewer가 있는지 확인 Tab,Visible 모두 확인
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool HasViewr(string type)
        {
            // SingleOrDefault throws InvalidOperationException if two panes share the header, and
            // the string cast throws if a header is not a string.
            var content = xamDockManager1.GetPanes(PaneNavigationOrder.ActivationOrder).ToList()
                .Where(item => (String)item.Header == type)
                .SingleOrDefault();

            // This lookup has side effects: a found pane is made visible and activated before true
            // is returned.
            if (content != null)
            {
                content.Visibility = System.Windows.Visibility.Visible;
                content.Activate();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Whether a pane with that header is shown now; unlike HasViewr it changes no pane.
        /// </summary>
        public bool IsVisibleViewer(string type)
        {
            // Returns false both when no pane has that header and when the pane is collapsed.
            // Duplicate headers do not throw here, because Any is used.
            return xamDockManager1.GetPanes(PaneNavigationOrder.ActivationOrder)
                .Any(item => (String)item.Header == type && item.Visibility == System.Windows.Visibility.Visible);
        }

        public void MakeViewer(string type, System.Windows.FrameworkElement element)
        {
            var pane = xamDockManager1.AddDocument(type, element);
            // The Header is set to the type text, so that HasViewr, IsVisibleViewer and the
            // Enum.Parse calls can find this pane later.
            pane.Name = type.ToString() + "Dock";
            pane.Header = type.ToString();
            pane.WindowPositionMenuVisibility = System.Windows.Visibility.Collapsed;
            pane.Activate();
        }
        public void MakeViewerBottom(string type, System.Windows.FrameworkElement element)
        {
            // Unlike MakeViewer, this sets no Name, Header or menu visibility and does not
            // activate the pane.
            var pane = xamDockManager1.AddDocument(type, element);
        }
        private void xamDockManager1_PaneDragOver_1(object sender, Infragistics.Windows.DockManager.Events.PaneDragOverEventArgs e)
        {

        }
        /// <summary>
        /// Does nothing when no layout file exists. Any exception while reading or loading is
        /// swallowed, which leaves the current layout in place.
        /// </summary>
        public void LayoutRead()
        {
            try
            {

                string path = Path.Combine(FolderUtil.GetUserSettingFolder(), "DockManagerLayout.lay");
                if (File.Exists(path))
                {
                    MemoryStream stream = new MemoryStream();
                    using (StreamReader fileReader = File.OpenText(path))
                    {
                        string temp = "";
                        temp = fileReader.ReadToEnd();
                        // The file text is written into the memory stream as UTF-8, and the
                        // position is reset to 0 so that LoadLayout reads from the start.
                        var writer = new StreamWriter(stream, Encoding.UTF8);
                        writer.Write(temp);
                        writer.Flush();
                        stream.Position = 0;
                        // Now you may call LoadLayout
                        xamDockManager1.LoadLayout(stream);
                    }
                }

            }
            catch
            {
            }

        }
        public void LayoutSave()
        {
            // The layout goes through a memory stream first, so the file is only created once
            // SaveLayout has succeeded.
            MemoryStream stream = new MemoryStream();
            try
            {
                // Save the layout XML into the memory stream.
                xamDockManager1.SaveLayout(stream);
                // Reset position for reading.
                stream.Position = 0;

                // Read the XML from the memory stream into a string.
                string text = new StreamReader(stream).ReadToEnd();
                // Write the string to the layout file in the user setting folder.

                using (StreamWriter fileWriter = File.CreateText(Path.Combine(FolderUtil.GetUserSettingFolder(), "DockManagerLayout.lay")))
                {
                    fileWriter.Write(text);
                }

            }
            catch (Exception ex)
            {
                // Failures are reported to the user instead of being thrown to the caller.
                System.Windows.MessageBox.Show("Exception during Save:" + Environment.NewLine + ex.Message, "SaveLayout Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Stop);
            }
            finally
            {
                stream.Close();
            }

        }

        private void xamDockManager1_IsEnabledChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var panes = xamDockManager1.GetPanes(PaneNavigationOrder.VisibleOrder).ToList();
            panes.ForEach(left =>
            {
                // The dock manager's new IsEnabled value is copied to each pane returned in
                // visible order.
                left.IsEnabled = (bool)e.NewValue;
            });
        }
    }
}
