using ControllerHelper.Hotkeys;
using ControllerHelper.Logging;
using ControllerHelper.Settings;
using static ControllerHelper.Tests.TestSupport;

namespace ControllerHelper.Tests;

public class LoggingAndHotkeyTests : UiTest
{
    [Theory]
    [InlineData(new byte[] { 0x90, 0x2F, 0x7F }, "90 2F 7F", "Note On ch 1 note 47 vel 127")]
    [InlineData(new byte[] { 0x81, 0x3C, 0x00 }, "81 3C 00", "Note Off ch 2 note 60 vel 0")]
    [InlineData(new byte[] { 0xB0, 0x10, 0x41 }, "B0 10 41", "Control Change ch 1 cc 16 value 65")]
    [InlineData(new byte[] { 0xE7, 0x7F, 0x7F }, "E7 7F 7F", "Pitch Bend ch 8 value 16383")]
    [InlineData(new byte[] { 0xD0, 0x15 }, "D0 15", "Channel Pressure ch 1 value 21")]
    [InlineData(new byte[] { 0xF0, 0x00, 0xF7 }, "F0 00 F7", "SysEx, 3 bytes")]
    [InlineData(new byte[] { 0x90, 0x2F }, "90 2F", "Other, status 0x90, 2 bytes")]
    [InlineData(new byte[0], "", "(empty)")]
    public void MidiMessageDescriber_GivesHexAndAShortDescription(byte[] bytes, string hex, string description)
    {
        Assert.Equal(hex, MidiMessageDescriber.Hex(bytes));
        Assert.Equal(description, MidiMessageDescriber.Describe(bytes));
    }

    [Fact]
    public void HotkeysDialog_ShowsTheBindings_TakesANewCombination_AndOkSavesIt()
    {
        using var form = ShowMainForm();
        string[]? shown = null;
        EventHandler? onIdle = null;
        onIdle = (_, _) =>
        {
            var dialog = Application.OpenForms.OfType<HotkeySettingsDialog>().FirstOrDefault();
            if (dialog == null) return;
            Application.Idle -= onIdle;
            var fields = All(dialog).OfType<TextBox>().ToList();
            shown = fields.Select(f => f.Text).ToArray();
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(fields[0], new object[] { new KeyEventArgs(Keys.Control | Keys.Shift | Keys.F5) });
            shown = shown.Append(fields[0].Text).ToArray();
            Click(dialog, "OK");
        };
        Application.Idle += onIdle;

        Click(form, "Hotkeys…");

        Assert.Equal(new[] { "Ctrl+Alt+1", "Ctrl+Alt+2", "Ctrl+Alt+B", "Ctrl+Shift+F5" }, shown);
        var saved = SettingsStore.TryLoad()!;
        Assert.Equal(HotkeyBinding.ModControl | HotkeyBinding.ModShift, saved.HotkeyBridgeOn.Modifiers);
        Assert.Equal((uint)Keys.F5, saved.HotkeyBridgeOn.Key);
        Assert.Equal((uint)Keys.D2, saved.HotkeyBridgePaused.Key);
    }

    [Fact]
    public void HotkeyManager_RunsTheActionOfTheMessagesId_AndAnEmptyBindingUnbindsIt()
    {
        using var manager = new HotkeyManager(IntPtr.Zero);
        var ran = new List<int>();
        manager.Register(1, new HotkeyBinding { Modifiers = 3, Key = (uint)Keys.D1 }, () => ran.Add(1));
        manager.Register(2, new HotkeyBinding { Modifiers = 3, Key = (uint)Keys.D2 }, () => ran.Add(2));

        Assert.True(manager.OnHotKeyMessage(2));
        Assert.False(manager.OnHotKeyMessage(9));
        manager.Register(2, new HotkeyBinding(), () => ran.Add(20));
        Assert.False(manager.OnHotKeyMessage(2));
        Assert.Equal(new[] { 2 }, ran);
    }
}
