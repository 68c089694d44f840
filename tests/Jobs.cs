// Tests van Energiebeheer Connect: het echte programma (Main) draait één keer per run, in het
// vervangende thuisnetwerk (stubs/thuisnetwerk.sh) en met het vervangende controlepaneel.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using static App;

public class App
{
    const BindingFlags Stat = BindingFlags.NonPublic | BindingFlags.Static;
    public static readonly Type T = Assembly.Load("EnergiebeheerConnect").GetType("EnergiebeheerConnect");
    public const string Code = "ABCD-1234";
    public readonly List<string> Received = new List<string>();
    bool scanned;

    public App()
    {
        // Het controlepaneel op een vrije poort; de instelling vóór het eerste gebruik van de klasse.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        // The listener only finds a free port number; it is stopped again so the stub can bind
        // that same port.
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        Process p = Process.Start(new ProcessStartInfo("python3", Path.Combine(dir, "stubs", "controlepaneel.py") + " " + port + " " + Code)
            { UseShellExecute = false, RedirectStandardOutput = true });
        // Output arrives on a pool thread, so every access to Received, including the read in
        // Job4, takes its lock.
        p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Received) Received.Add(e.Data); };
        p.BeginOutputReadLine();
        // Ends the stub when the test process exits, so it does not outlive the run.
        AppDomain.CurrentDomain.ProcessExit += (s, e) => p.Kill();
        // Must be set before Main is invoked, so that the program picks up the stub address.
        Environment.SetEnvironmentVariable("ENERGIEBEHEER_API", "http://127.0.0.1:" + port);

        // Main runs on its own STA thread because WinForms and the clipboard need STA. As a
        // background thread it does not keep the test process alive.
        Thread t = new Thread(() => T.GetMethod("Main", Stat).Invoke(null, null));
        t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
        // Control.Invoke needs a created handle, so every Ui call waits for this.
        Until(() => Get<Form>("form") != null && Get<Form>("form").IsHandleCreated, 30);
        // Waits until the stub accepts connections before any test sends to it.
        Until(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 10);
    }

    public static TV Get<TV>(string name) { return (TV)T.GetField(name, Stat).GetValue(null); }
    public static object Call(string name, params object[] a) { return T.GetMethod(name, Stat).Invoke(null, a); }
    public static TV Ui<TV>(Func<TV> f) { return (TV)Get<Form>("form").Invoke(f); }
    public static void Ui(Action a) { Get<Form>("form").Invoke(a); }

    public static void Until(Func<bool> ok, int seconds)
    {
        // Polls every 100 ms. ok is checked before the deadline, so a condition that becomes true
        // at the last poll still passes.
        for (DateTime end = DateTime.Now.AddSeconds(seconds); !ok(); Thread.Sleep(100))
            if (DateTime.Now > end) throw new TimeoutException();
    }

    // Klikt op de knop; geeft "titel: tekst" van de MessageBox die volgt, of null als er binnen 3 s geen komt.
    public static string Click(string button)
    {
        Form form = Get<Form>("form");
        // BeginInvoke, not Invoke: the click can open a modal MessageBox, and Invoke would block
        // until it closes.
        form.BeginInvoke((Action)(() => Get<Button>(button).PerformClick()));
        Form box = null;
        // Any open form other than the main window is taken to be the message box.
        try { Until(() => (box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form))) != null, 3); }
        catch (TimeoutException) { return null; }
        // The message text is read from the private msgbox_text field of the box's type.
        string text = box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        box.Invoke((Action)box.Close);
        // Waits until the box is really gone, so the next Click does not pick up this one.
        Until(() => Ui(() => Application.OpenForms.Count) == 1, 5);
        return text;
    }

    public void Scan()
    {
        // The scan runs once per fixture; later tests reuse its grid.
        if (scanned) return;
        // Nooit een echt netwerk: alleen het subnet van de stand-in.
        Assert.Equal("192.168.178.0/24", Call("GetLocalSubnet"));
        Ui(() => Get<Button>("btnScan").PerformClick());
        // The scan counts as finished when the button is enabled again, which can take up to 180
        // s.
        Until(() => Ui(() => Get<Button>("btnScan").Enabled), 180);
        scanned = true;
    }
}

public class ByName : ITestCaseOrderer
{
    public IEnumerable<TC> OrderTestCases<TC>(IEnumerable<TC> cases) where TC : ITestCase
    {
        // Sorting by name runs Job1 to Job4 in order and then Rule_*, because "J" sorts before
        // "R". Later jobs rely on state left by earlier ones.
        return cases.OrderBy(c => c.TestMethod.Method.Name);
    }
}

[TestCaseOrderer("ByName", "EnergiebeheerConnect.Tests")]
public class Jobs : IClassFixture<App>
{
    readonly App app;
    public Jobs(App app) { this.app = app; }

    static Color Bg(string panel) { return Ui(() => Get<Panel>(panel).BackColor); }
    static string Status() { return Ui(() => Get<Label>("lblStatus").Text); }
    static void Enter(string code) { Ui(() => Get<TextBox>("txtCode").Text = code); }

    [Fact]
    public void Job1_Start_opens_the_window_with_send_inactive()
    {
        Form form = Get<Form>("form");
        Assert.Equal("Energiebeheer Connect", Ui(() => form.Text));
        Assert.Contains("Veilig uw energie-apparaten vinden", Ui(() => form.Controls.Cast<Control>().Select(c => c.Text).ToList()));
        Assert.Equal(new[] { "Sturen", "Adres (IP)", "Wat is dit (vermoedelijk)", "Apparaatnaam", "Poorten" },
            Ui(() => Get<DataGridView>("grid").Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText).ToArray()));
        Assert.True(Ui(() => Get<TextBox>("txtCode").Visible && Get<Button>("btnPaste").Visible && Get<Button>("btnSaveCode").Visible));
        Assert.Equal(Get<Color>("SendOff"), Ui(() => Get<Button>("btnSend").BackColor));
    }

    [Fact]
    public void Job2_Scan_lists_every_device_of_the_home_network()
    {
        app.Scan();
        Assert.Equal("Gevonden op 192.168.178.0/24 : 5 apparaat/apparaten. Controleer en verstuur.", Status());
        string[][] rows = Ui(() => Get<DataGridView>("grid").Rows.Cast<DataGridViewRow>()
            .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()).ToArray());
        Assert.Equal(new[] {
            new[] { "True", "192.168.178.1", "Slimme meter / web-UI", "fritz.box", "80, 443" },
            new[] { "True", "192.168.178.7", "Slim apparaat (ESPHome)", "", "6053" },
            new[] { "True", "192.168.178.10", "Omvormer / batterij (Modbus)", "omvormer", "80, 502" },
            new[] { "True", "192.168.178.23", "Laadpaal (OCPP)", "laadpaal", "8080, 9000" },
            new[] { "True", "192.168.178.42", "Smappee (lokale meter)", "smappee", "80, 1883" } }, rows);
    }

    [Fact]
    public void Job3_Code_is_confirmed_typed_or_pasted_and_refused_when_malformed()
    {
        Enter(Code);
        Assert.Null(Click("btnSaveCode"));
        Assert.True(Get<bool>("codeSaved"));
        Assert.Equal(Get<Color>("CodeOk"), Bg("codePanel"));
        Assert.Equal("Koppelcode bevestigd.", Status());

        // Editing the text alone clears the confirmation, before any click.
        Enter("ABCD-123");
        Assert.False(Get<bool>("codeSaved"));
        Assert.StartsWith("Koppelcode: Vul een geldige koppelcode in", Click("btnSaveCode"));
        Assert.False(Get<bool>("codeSaved"));
        Assert.Equal(Get<Color>("CodeRed"), Bg("codePanel"));

        // The surrounding spaces and newline must be trimmed when pasting.
        Ui(() => Clipboard.SetText("  " + Code + "\n"));
        Ui(() => Get<Button>("btnPaste").PerformClick());
        Assert.Equal(Code, Ui(() => Get<TextBox>("txtCode").Text));
    }

    [Fact]
    public void Job4_Send_posts_the_checked_devices_and_shows_the_confirmation()
    {
        app.Scan();
        DataGridView grid = Get<DataGridView>("grid");
        Ui(() => { foreach (DataGridViewRow r in grid.Rows) r.Cells[0].Value = false; });
        Enter(Code);
        Click("btnSaveCode");
        Assert.StartsWith("Niets geselecteerd", Click("btnSend"));

        Ui(() => { foreach (DataGridViewRow r in grid.Rows) r.Cells[0].Value = r.Index != 0; });
        Enter("ZZZZ-9999");
        Click("btnSaveCode");
        Assert.StartsWith("Mislukt: Versturen mislukt: Onbekende koppelcode.", Click("btnSend"));
        // After a refusal, Send stays enabled so the user can retry.
        Assert.True(Ui(() => Get<Button>("btnSend").Enabled));

        Enter(Code);
        Click("btnSaveCode");
        Assert.Null(Click("btnSend"));
        Assert.StartsWith("✓ De gegevens zijn met succes", Ui(() => Get<Label>("lblDone").Visible ? Get<Label>("lblDone").Text : ""));
        Assert.False(Ui(() => Get<Button>("btnSend").Visible));

        // Exactly one line is expected: the empty selection and the unknown code add none.
        string line; lock (app.Received) line = app.Received.Single();
        var sent = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
        Assert.Equal(Code, sent["code"]);
        Assert.Equal(Environment.MachineName, sent["host"]);
        string[] rows = Ui(() => grid.Rows.Cast<DataGridViewRow>().Skip(1)
            .Select(r => string.Join("|", Enumerable.Range(1, 4).Select(i => r.Cells[i].Value))).ToArray());
        Assert.Equal(rows, ((System.Collections.IEnumerable)sent["devices"]).Cast<Dictionary<string, object>>()
            .Select(d => d["ip"] + "|" + d["type"] + "|" + d["host"] + "|" + d["ports"]).ToArray());
    }

    [Fact]
    public void Rule_GuessType_takes_the_first_matching_port_in_order()
    {
        Func<int[], object> g = p => Call("GuessType", p.ToList());
        // Each following case drops the port that won before, which reveals the next one in the
        // priority order.
        Assert.Equal("Omvormer / batterij (Modbus)", g(new[] { 80, 443, 502, 1883, 8080, 9000, 6053 }));
        Assert.Equal("Smappee (lokale meter)", g(new[] { 80, 1883, 8080, 9000, 6053 }));
        Assert.Equal("Laadpaal (OCPP)", g(new[] { 80, 8080, 9000, 6053 }));
        Assert.Equal("Slim apparaat (ESPHome)", g(new[] { 80, 8080, 6053 }));
        Assert.Equal("Laadpaal / omvormer (web-UI)", g(new[] { 80, 8080 }));
        Assert.Equal("Slimme meter / web-UI", g(new[] { 443 }));
        Assert.Equal("Onbekend apparaat", g(new int[0]));
    }

    [Fact]
    public void Rule_J_escapes_quote_backslash_and_control_characters()
    {
        Assert.Equal("a\\\"b\\\\c\\n\\u0001", Call("J", "a\"b\\c\n\u0001"));
        Assert.Equal("", Call("J", new object[] { null }));
    }
}
