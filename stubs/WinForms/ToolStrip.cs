// Stand-in for System.Windows.Forms' tool strip menus (only what the Grasshopper stand-in's menu
// helpers use): a strip holds its items, an item has a text, an enabled state and a click.
namespace System.Windows.Forms
{
    public class ToolStripItem
    {
        public string Text { get; set; }
        public bool Enabled { get; set; } = true;
        public event EventHandler Click;
        public void PerformClick()
        {
            if (Enabled) Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ToolStripSeparator : ToolStripItem { }

    public class ToolStripMenuItem : ToolStripItem
    {
        public ToolStripMenuItem(string text) { Text = text; }
    }

    public class ToolStripItemCollection : List<ToolStripItem>
    {
        public new int Add(ToolStripItem value)
        {
            base.Add(value);
            return Count - 1;
        }
    }

    public class ToolStrip
    {
        public ToolStripItemCollection Items { get; } = new ToolStripItemCollection();
    }

    public class ToolStripDropDown : ToolStrip { }

    public class ToolStripDropDownMenu : ToolStripDropDown { }
}
