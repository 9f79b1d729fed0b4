// Stand-in for Office's command bars (Microsoft.Office.Core), kept in memory. Only the members
// FenreNex calls.
using System.Collections.Generic;
using stdole;

namespace Microsoft.Office.Core
{
    public enum MsoBarPosition
    {
        msoBarLeft = 0,
        msoBarTop = 1,
        msoBarRight = 2,
        msoBarBottom = 3
    }

    public enum MsoControlType
    {
        msoControlButton = 1
    }

    public enum MsoButtonStyle
    {
        msoButtonAutomatic = 0,
        msoButtonIcon = 1,
        msoButtonCaption = 2,
        msoButtonIconAndCaption = 3
    }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public class CommandBars
    {
        private readonly List<CommandBar> _bars = new List<CommandBar>();

        public CommandBar Add(object Name, object Position, object MenuBar, object Temporary)
        {
            var bar = new CommandBar();
            _bars.Add(bar);
            return bar;
        }
    }

    public class CommandBar
    {
        private readonly CommandBarControls _controls = new CommandBarControls();

        public bool Visible { get; set; }
        public CommandBarControls Controls { get { return _controls; } }
    }

    public class CommandBarControls : List<CommandBarControl>
    {
        public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
        {
            // Type is ignored and a button is always made, whereas Office creates a control of the
            // type given.
            CommandBarControl control = new CommandBarButton();
            Add(control);
            return control;
        }
    }

    public class CommandBarControl
    {
        public string Caption { get; set; }
        public string Tag { get; set; }
    }

    public class CommandBarButton : CommandBarControl
    {
        public event _CommandBarButtonEvents_ClickEventHandler Click;

        public MsoButtonStyle Style { get; set; }
        public IPictureDisp Picture { get; set; }

        /// <summary>
        /// Clicks the button, as the user does.
        /// </summary>
        public void Execute()
        {
            bool cancel = false;
            if (Click != null)
                Click(this, ref cancel);
        }
    }
}
