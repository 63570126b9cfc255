// Stands in for Excel-DNA's ribbon and task pane types (ExcelDna.Integration.CustomUI): the ribbon base class,
// the control and ribbon handles Office passes to callbacks, and task panes shown as WinForms windows.
using System.Drawing;
using System.Windows.Forms;

namespace ExcelDna.Integration.CustomUI
{
    public class ExcelRibbon
    {
        public virtual string GetCustomUI(string RibbonID) => null;

        public virtual void OnBeginShutdown(ref Array custom) { }
    }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
        void ActivateTab(string ControlID);
    }

    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionFloating = 4
    }

    public interface CustomTaskPane
    {
        object ContentControl { get; }
        MsoCTPDockPosition DockPosition { get; set; }
        int Width { get; set; }
        bool Visible { get; set; }
    }

    public static class CustomTaskPaneFactory
    {
        public static CustomTaskPane CreateCustomTaskPane(Type userControlType, string title) =>
            new TaskPaneWindow((Control)Activator.CreateInstance(userControlType), title);
    }

    // A task pane: its control fills a tool window kept against the side of the host's main window.
    sealed class TaskPaneWindow : CustomTaskPane
    {
        readonly Form _form;
        MsoCTPDockPosition _dock = MsoCTPDockPosition.msoCTPDockPositionRight;

        public TaskPaneWindow(Control content, string title)
        {
            ContentControl = content;
            content.Dock = DockStyle.Fill;
            _form = new Form { Text = title, FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Width = 300 };
            _form.Controls.Add(content);
            _form.FormClosing += (_, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                _form.Hide();
            };
        }

        public object ContentControl { get; }

        public MsoCTPDockPosition DockPosition { get => _dock; set { _dock = value; Place(); } }

        public int Width { get => _form.Width; set { _form.Width = value; Place(); } }

        public bool Visible
        {
            get => _form.Visible;
            set
            {
                if (value) { Place(); _form.Show(Control.FromHandle(ExcelDnaUtil.WindowHandle)); }
                else _form.Hide();
            }
        }

        /// <summary>
        /// The pane is placed only when it is shown or its width or dock changes. It does not
        /// follow the main window when that moves or resizes, unlike Office's docked task panes.
        /// </summary>
        void Place()
        {
            if (_dock == MsoCTPDockPosition.msoCTPDockPositionFloating || !(Control.FromHandle(ExcelDnaUtil.WindowHandle) is Control main)) return;
            var area = main.RectangleToScreen(main.ClientRectangle);
            int x = _dock == MsoCTPDockPosition.msoCTPDockPositionLeft ? area.Left : area.Right - _form.Width;
            _form.Bounds = new Rectangle(x, area.Top, _form.Width, area.Height);
        }
    }
}
