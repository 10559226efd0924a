namespace ControllerHelper.Hotkeys;

/// <summary>
/// Edits the three global hotkey bindings. Each field shows its binding and takes a new one when a
/// key combination is pressed in it. The edited bindings are read from <see cref="BridgeOn"/>,
/// <see cref="BridgePaused"/> and <see cref="BridgeToggle"/> after OK; the caller's own binding
/// objects are never changed.
/// </summary>
public sealed class HotkeySettingsDialog : Form
{
    public HotkeyBinding BridgeOn { get; private set; }
    public HotkeyBinding BridgePaused { get; private set; }
    public HotkeyBinding BridgeToggle { get; private set; }

    public HotkeySettingsDialog(HotkeyBinding bridgeOn, HotkeyBinding bridgePaused, HotkeyBinding bridgeToggle)
    {
        BridgeOn = bridgeOn;
        BridgePaused = bridgePaused;
        BridgeToggle = bridgeToggle;

        Text = "Hotkeys";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(330, 150);

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            AutoSize = true,
            Padding = new Padding(12, 12, 12, 6)
        };
        AddRow(grid, "Bridge on:", bridgeOn, b => BridgeOn = b);
        AddRow(grid, "Bridge paused:", bridgePaused, b => BridgePaused = b);
        AddRow(grid, "Toggle bridge:", bridgeToggle, b => BridgeToggle = b);

        var okButton = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var cancelButton = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 0, 12, 12)
        };
        buttonRow.Controls.Add(cancelButton);
        buttonRow.Controls.Add(okButton);
        CancelButton = cancelButton;

        Controls.Add(buttonRow);
        Controls.Add(grid);
    }

    private static void AddRow(TableLayoutPanel grid, string label, HotkeyBinding binding, Action<HotkeyBinding> assign)
    {
        var field = new TextBox { Text = binding.ToString(), ReadOnly = true, Width = 180, Margin = new Padding(0, 3, 0, 3) };
        field.KeyDown += (_, e) =>
        {
            e.SuppressKeyPress = true;
            // A modifier on its own is not a combination yet; wait for the key that completes it.
            if (e.KeyCode is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin) return;
            var edited = new HotkeyBinding
            {
                Modifiers = (e.Control ? HotkeyBinding.ModControl : 0)
                            | (e.Alt ? HotkeyBinding.ModAlt : 0)
                            | (e.Shift ? HotkeyBinding.ModShift : 0),
                Key = (uint)e.KeyCode
            };
            assign(edited);
            field.Text = edited.ToString();
        };
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 12, 6) });
        grid.Controls.Add(field);
    }
}
