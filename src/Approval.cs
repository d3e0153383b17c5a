/*
 * Shows a modal approval window for one agent tool call and returns true only when the user clicks
 * Allow and Windows Hello reports Verified within 60 seconds. OnSta wraps Ask on its own
 * single-threaded-apartment thread and blocks the caller until the window closes, turning any
 * exception into a refusal. Inside Ask, the countdown timer, the Hello click handler and the
 * dialog share the granted flag and one stopwatch. Closing the window any other way leaves granted
 * false.
 */
using Windows.Security.Credentials.UI;

namespace AgentGate;

internal static class Approval
{
    /// <summary>
    /// Windows Forms dialogs need an STA thread, and Join waits until Ask has returned, so granted
    /// is read only after the thread finishes.
    /// </summary>
    internal static bool OnSta(string agent, Assessment check)
    {
        var granted = false;
        var thread = new Thread(() => { try { granted = Ask(agent, check); } catch { granted = false; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return granted;
    }

    internal static bool Ask(string agent, Assessment check)
    {
        // In a non-interactive session nobody can answer a window, so the request is refused
        // without showing one.
        if (!Environment.UserInteractive)
            return false;
        using var form = new Form
        {
            Text = "AgentGate approval", TopMost = true, StartPosition = FormStartPosition.CenterScreen,
            Width = 610, Height = 440, MinimumSize = new(480, 350), ShowIcon = true,
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new(18), RowCount = 5, ColumnCount = 1,
        };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        // The preview box is the only row that stretches; the other four rows size to their
        // contents.
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        var reason = new Label
        {
            Text = check.Reason, AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold),
        };
        var detail = new Label
        {
            Text = $"{agent}  ·  {check.Tool}\n{check.Project}", AutoSize = true,
            Padding = new(0, 4, 0, 8),
        };
        var preview = new TextBox
        {
            ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both,
            WordWrap = false, Text = check.Preview,
            Font = new System.Drawing.Font("Consolas", 10),
        };
        var status = new Label
        {
            AutoSize = true, Text = "Unanswered requests are blocked after 60 seconds.",
            Padding = new(0, 6, 0, 6),
        };
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        var block = new Button { Text = "Block", AutoSize = true, DialogResult = DialogResult.Cancel };
        var allow = new Button { Text = "Allow once with Windows Hello", AutoSize = true };
        buttons.Controls.AddRange(new Control[] { block, allow });
        form.CancelButton = block;
        // Both Enter and Esc choose Block, so a stray key press never approves; only the Hello
        // button can grant.
        form.AcceptButton = block;
        var granted = false;
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        using var timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += (_, _) => {
                // Time counts from the stopwatch start, and at zero the form closes with granted
                // still false. Once Allow is disabled, the countdown stops overwriting the Hello
                // status message.
                var remaining = 60 - (int)elapsed.Elapsed.TotalSeconds;
                if (remaining <= 0) { form.Close(); return; }
                if (allow.Enabled) status.Text = $"Automatically blocks in {remaining} seconds.";
            };
        allow.Click += async (_, _) => {
                // Disabling the button keeps a second Hello prompt from starting while one is
                // open.
                allow.Enabled = false;
                try
                {
                    var result = await UserConsentVerifierInterop.RequestVerificationForWindowAsync(form.Handle,
                            "Allow this AgentGate request once?");
                    // The Hello result is ignored if the window already closed or the 60-second
                    // limit passed while the prompt was open.
                    if (!form.IsDisposed && elapsed.Elapsed.TotalSeconds < 60)
                    {
                        if (result == UserConsentVerificationResult.Verified)
                        {
                            granted = true;
                            form.Close();
                        }
                        else
                            status.Text = "Windows Hello did not verify approval. This request will be blocked.";
                    }
                }
                catch { if (!form.IsDisposed) status.Text = "Windows Hello is unavailable. This request will be blocked."; }
            };
        foreach (var c in new Control[] { reason, detail, preview, status, buttons })
            layout.Controls.Add(c);
        form.Controls.Add(layout);
        timer.Start();
        form.ShowDialog();
        return granted;
    }
}
