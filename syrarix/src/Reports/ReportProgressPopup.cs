/*
 * Shows a fixed-size, topmost Eto form with a message label, a 0–100 progress bar and a cancel
 * button. Clicking cancel only sets Cancelled and changes the label text; the caller polls the
 * flag and closes the form itself. OnLoad centres the form over Rhino's main window, converting
 * from pixels to logical units. UpdateProgress queues the UI change and then calls RhinoApp.Wait,
 * which lets pending messages run so the form repaints and receives cancel clicks during long
 * work.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using syrarix.Data;
using syrarix.Utils;
using Rhino;
using KeyEventArgs = Eto.Forms.KeyEventArgs;

namespace syrarix.Reports;

public class ReportProgressPopup : Form
{
    public bool Cancelled { get; private set; }
    private ProgressBar _progressBar;
    private Label _infoLabel;
    private Button _cancelButton;

    public ReportProgressPopup(string title, string message)
    {
        Title = title;
        ClientSize = new Size(320, 105);
        Resizable = false;
        Topmost = true;
        _infoLabel = new Label
        {
            Text = message,
            TextAlignment = TextAlignment.Center
        };
        _progressBar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            Value = 0
        };

        _cancelButton = new Button
        {
            Text = Strings.Cancel_Label
        };
        _cancelButton.Click += (s, e) =>
        {
            Cancelled = true;
            _infoLabel.Text = Strings.Cancelling_Info;
        };

        Content = new StackLayout
        {
            Padding = 10,
            Spacing = 10,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Items = { _infoLabel, _progressBar, _cancelButton }
        };
    }
    
    protected override void OnLoad(System.EventArgs e)
    {
        base.OnLoad(e);
        var rhWnd = RhinoApp.MainWindowHandle();
        // Without a main window handle, the form keeps its default location.
        if (rhWnd == IntPtr.Zero)
            return;
        
        var screen = Screen.PrimaryScreen; 
        var dialogPos = Win32Helpers.GetWindowLocation(rhWnd);
        // For example, a main window with left 100 and width 1920 and a client width of 320 gives
        // 100 + 800 = 900 pixels, which is 600 at a logical pixel size of 1.5.
        var x = (int)((dialogPos.Left + (dialogPos.Width - ClientSize.Width) / 2) / screen.LogicalPixelSize);
        var y = (int)((dialogPos.Top + (dialogPos.Height - ClientSize.Height) / 2) / screen.LogicalPixelSize);
        Location = new Point(x, y);
    }

    public void UpdateProgress(int percent, string message = null)
    {
        // The update is queued on the UI thread, and RhinoApp.Wait then processes pending events
        // so it can take effect.
        Application.Instance.AsyncInvoke(() =>
        {
            _progressBar.Value = percent;
            if (message != null)
                _infoLabel.Text = message;
        });
        RhinoApp.Wait();
    }
}
