using System.Reflection;
using ControllerHelper;
using ControllerHelper.Midi;
using ControllerHelper.Settings;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ControllerHelper.Tests;

/// <summary>Shared helpers: a temporary HOME guard, MIDI port folders for the stand-in and
/// window lookups by text.</summary>
static class TestSupport
{
    /// <summary>Refuses to run against a real user's settings, cache or registry, then starts
    /// from no settings file.</summary>
    public static void FreshStart()
    {
        var home = Environment.GetEnvironmentVariable("HOME") ?? "";
        if (!home.StartsWith(Path.GetTempPath().TrimEnd('/')))
            throw new InvalidOperationException("Run the tests with HOME pointing at a temporary folder (see README).");
        File.Delete(SettingsStore.SettingsFile);
        Environment.SetEnvironmentVariable("WINMM_PORTS", null);
    }

    /// <summary>Makes an input and an output port file for each name and points the stand-in
    /// at them; returns the folder.</summary>
    public static string Ports(params string[] names)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ports-" + Guid.NewGuid().ToString("N"));
        foreach (var kind in new[] { "in", "out" })
        {
            Directory.CreateDirectory(Path.Combine(dir, kind));
            foreach (var name in names) File.WriteAllBytes(Path.Combine(dir, kind, name), []);
        }
        Environment.SetEnvironmentVariable("WINMM_PORTS", dir);
        return dir;
    }

    public static void Append(string ports, string inPort, params byte[] bytes)
    {
        using var f = new FileStream(Path.Combine(ports, "in", inPort), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        f.Write(bytes, 0, bytes.Length);
    }

    public static byte[] Output(string ports, string outPort) => File.ReadAllBytes(Path.Combine(ports, "out", outPort));

    /// <summary>Pumps the window's messages until the condition holds or 5 s pass.</summary>
    public static bool WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > until) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    public static MainForm ShowMainForm()
    {
        var form = new MainForm();
        form.Show();
        Application.DoEvents();
        return form;
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, string textStart) where T : Control =>
        All(root).OfType<T>().First(c => c.Text.StartsWith(textStart, StringComparison.Ordinal));

    public static void Click(Control root, string textStart) => Find<Button>(root, textStart).PerformClick();

    public static CheckBox Check(Control root, string textStart) => Find<CheckBox>(root, textStart);

    public static string Status(MainForm form) =>
        All(form).OfType<Label>().SkipWhile(l => l.Text != "Status:").Skip(1).First().Text;

    /// <summary>The port pickers in row order: controller in, controller out, then each bank's in
    /// and out.</summary>
    public static List<ComboBox> PortCombos(MainForm form) =>
        All(form).OfType<TableLayoutPanel>().First(t => t.ColumnCount == 3)
            .Controls.OfType<ComboBox>().ToList();

    public static int BankRows(MainForm form) => PortCombos(form).Count / 2 - 1;

    public static void Pick(ComboBox combo, string name) =>
        combo.SelectedIndex = combo.Items.Cast<MidiPortInfo>().ToList().FindIndex(p => p.Name == name);

    /// <summary>Picks the controller pair and one bank pair per name, then clicks Connect.</summary>
    public static void Connect(MainForm form, string controller, params string[] banks)
    {
        while (BankRows(form) > banks.Length) Click(form, "− Remove Bank");
        while (BankRows(form) < banks.Length) Click(form, "+ Add Bank");
        var combos = PortCombos(form);
        Pick(combos[0], controller);
        Pick(combos[1], controller);
        for (int i = 0; i < banks.Length; i++)
        {
            Pick(combos[2 + 2 * i], banks[i]);
            Pick(combos[3 + 2 * i], banks[i]);
        }
        Click(form, "Connect");
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
}

/// <summary>Starts each test from no settings and closes every window it left open.</summary>
public abstract class UiTest : IDisposable
{
    protected UiTest() => TestSupport.FreshStart();

    public void Dispose()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
        Application.DoEvents();
    }
}
