using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Threading.Tasks;

// Energiebeheer Connect
// Scant uw lokale netwerk op een vaste poort-lijst en verstuurt de aangevinkte
// apparaten (IP, vermoedelijk type, apparaatnaam, poorten) samen met de koppelcode
// en de computernaam naar het controlepaneel.

class EnergiebeheerConnect
{
    static readonly string ApiBase = Environment.GetEnvironmentVariable("ENERGIEBEHEER_API") ?? "https://portal.example";
    static readonly int[] PortList = new int[]{80,443,502,1883,8080,9000,6053};

    // Energiebeheer-kleuren
    static readonly Color Bg = Color.FromArgb(244,247,241);
    static readonly Color Card = Color.White;
    static readonly Color Ink = Color.FromArgb(28,38,22);
    static readonly Color Muted = Color.FromArgb(108,122,100);
    static readonly Color Green = Color.FromArgb(125,159,38);
    static readonly Color GreenHi = Color.FromArgb(139,176,44);
    static readonly Color GreenDk = Color.FromArgb(82,110,24);
    static readonly Color GreenDkHi = Color.FromArgb(96,128,30);
    static readonly Color Line = Color.FromArgb(228,232,222);
    static readonly Color SendOff = Color.FromArgb(176,182,170);
    static readonly Color CodeRed = Color.FromArgb(250,224,224);
    static readonly Color CodeOk = Color.FromArgb(233,242,216);

    static bool scanHasDevices = false;
    static bool codeSaved = false;

    static Form form;
    static Button btnScan;
    static Button btnSend;
    static Button btnPaste;
    static Button btnSaveCode;
    static Label lblStatus;
    static Label lblCode;
    static Label lblDone;
    static DataGridView grid;
    static TextBox txtCode;
    static Panel codePanel;
    static ProgressBar prog;

    // Font (Manrope, ingesloten). Valt terug op Segoe UI als niet beschikbaar.
    static PrivateFontCollection _pfc;
    static FontFamily _fam;

    static void LoadFont(){
        try {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("Manrope.ttf")) {
                if (s == null) return;
                byte[] d = new byte[s.Length];
                int n, o = 0;
                while ((n = s.Read(d, o, d.Length - o)) > 0) o += n;
                IntPtr p = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(d.Length);
                System.Runtime.InteropServices.Marshal.Copy(d, 0, p, d.Length);
                _pfc = new PrivateFontCollection();
                _pfc.AddMemoryFont(p, d.Length);
                _fam = _pfc.Families[0];
                using (Font t = new Font(_fam, 10f)) { int h = t.Height; } // Mono: faalt pas bij de eerste meting
            }
        } catch { _fam = null; }
    }
    static Font F(float size, FontStyle style){
        try { if (_fam != null) return new Font(_fam, size, style); } catch { }
        return new Font("Segoe UI", size, style);
    }

    [STAThread]
    static void Main(){
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        LoadFont();

        form = new Form();
        form.Text = "Energiebeheer Connect";
        form.Size = new Size(740,628);
        form.StartPosition = FormStartPosition.CenterScreen;
        form.BackColor = Bg;
        form.Font = F(9.5f,FontStyle.Regular);
        form.MaximizeBox = false;
        form.FormBorderStyle = FormBorderStyle.FixedSingle;

        // Header
        Label title = new Label();
        title.Text = "Veilig uw energie-apparaten vinden";
        title.Font = F(17f,FontStyle.Bold);
        title.ForeColor = Ink;
        title.AutoSize = true;
        title.Location = new Point(26,22);
        form.Controls.Add(title);

        Label intro = new Label();
        intro.Text = "Wij zoeken alleen naar uw slimme meter, omvormer en laadpaal - op een korte, vaste lijst. U ziet alles voordat er iets verstuurd wordt. Niets verlaat uw netwerk tot u op 'Versturen' drukt.";
        intro.Font = F(9.5f,FontStyle.Regular);
        intro.ForeColor = Muted;
        intro.Location = new Point(28,58);
        intro.Size = new Size(680,42);
        form.Controls.Add(intro);

        btnScan = MakeButton("Scan mijn netwerk", Green, GreenHi, 13f, FontStyle.Bold);
        btnScan.Size = new Size(210,50);
        btnScan.Location = new Point(28,108);
        btnScan.Click += OnScan;
        form.Controls.Add(btnScan);
        Round(btnScan,16);

        lblStatus = new Label();
        lblStatus.Font = F(9.5f,FontStyle.Regular);
        lblStatus.ForeColor = Muted;
        lblStatus.Location = new Point(252,118);
        lblStatus.Size = new Size(456,22);
        form.Controls.Add(lblStatus);

        prog = new ProgressBar();
        prog.Style = ProgressBarStyle.Marquee;
        prog.MarqueeAnimationSpeed = 30;
        prog.Location = new Point(252,140);
        prog.Size = new Size(210,8);
        prog.Visible = false;
        form.Controls.Add(prog);

        // Tabel-paneel
        Panel tablePanel = new Panel();
        tablePanel.BackColor = Card;
        tablePanel.Location = new Point(28,174);
        tablePanel.Size = new Size(684,300);
        form.Controls.Add(tablePanel);
        Round(tablePanel,14);

        grid = new DataGridView();
        grid.Location = new Point(10,10);
        grid.Size = new Size(664,280);
        grid.BackgroundColor = Card;
        grid.BorderStyle = BorderStyle.None;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToResizeRows = false;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.EnableHeadersVisualStyles = false;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = Line;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersHeight = 38;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Card;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
        grid.ColumnHeadersDefaultCellStyle.Font = F(8.5f,FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6,0,0,0);
        grid.RowTemplate.Height = 36;
        grid.DefaultCellStyle.Font = F(9.5f,FontStyle.Regular);
        grid.DefaultCellStyle.ForeColor = Ink;
        grid.DefaultCellStyle.Padding = new Padding(6,0,0,0);

        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(238,244,226);
        grid.DefaultCellStyle.SelectionForeColor = Ink;
        grid.RowsDefaultCellStyle.BackColor = Card;

        DataGridViewCheckBoxColumn colSend = new DataGridViewCheckBoxColumn();
        colSend.HeaderText = "Sturen"; colSend.Width = 60;
        DataGridViewTextBoxColumn colIp = new DataGridViewTextBoxColumn();
        colIp.HeaderText = "Adres (IP)"; colIp.Width = 120; colIp.ReadOnly = true;
        DataGridViewTextBoxColumn colType = new DataGridViewTextBoxColumn();
        colType.HeaderText = "Wat is dit (vermoedelijk)"; colType.Width = 232; colType.ReadOnly = true;
        DataGridViewTextBoxColumn colHost = new DataGridViewTextBoxColumn();
        colHost.HeaderText = "Apparaatnaam"; colHost.Width = 160; colHost.ReadOnly = true;
        DataGridViewTextBoxColumn colPorts = new DataGridViewTextBoxColumn();
        colPorts.HeaderText = "Poorten"; colPorts.Width = 86; colPorts.ReadOnly = true;
        grid.Columns.AddRange(colSend, colIp, colType, colHost, colPorts);
        tablePanel.Controls.Add(grid);

        // Koppelcode - rood/groen veld + plak- en bevestig-knop
        lblCode = new Label();
        lblCode.Text = "Koppelcode (uit uw controlepaneel)";
        lblCode.Font = F(9.0f,FontStyle.Regular);
        lblCode.ForeColor = Muted;
        lblCode.AutoSize = true;
        lblCode.Location = new Point(28,494);
        form.Controls.Add(lblCode);

        codePanel = new Panel();
        codePanel.BackColor = CodeRed;
        codePanel.Size = new Size(150,40);
        codePanel.Location = new Point(28,516);
        form.Controls.Add(codePanel);
        Round(codePanel,10);

        txtCode = new TextBox();
        txtCode.BorderStyle = BorderStyle.None;
        txtCode.Font = F(13f,FontStyle.Bold);
        txtCode.ForeColor = Ink;
        txtCode.BackColor = CodeRed;
        txtCode.CharacterCasing = CharacterCasing.Upper;
        txtCode.TextAlign = HorizontalAlignment.Center;
        txtCode.Location = new Point(12,10);
        txtCode.Size = new Size(126,22);
        txtCode.TextChanged += delegate { codeSaved = false; SetCodeBg(CodeRed); UpdateSend(); };
        codePanel.Controls.Add(txtCode);

        btnPaste = new Button();
        btnPaste.Text = "📋";
        btnPaste.Font = new Font("Segoe UI Emoji", 11f);
        btnPaste.Size = new Size(44,40);
        btnPaste.Location = new Point(186,516);
        btnPaste.BackColor = Card;
        btnPaste.ForeColor = Ink;
        btnPaste.FlatStyle = FlatStyle.Flat;
        btnPaste.FlatAppearance.BorderColor = Line;
        btnPaste.Cursor = Cursors.Hand;
        ToolTip tt = new ToolTip();
        tt.SetToolTip(btnPaste,"Plakken");
        btnPaste.Click += OnPaste;
        form.Controls.Add(btnPaste);
        Round(btnPaste,10);

        btnSaveCode = MakeButton("Bevestig", Green, GreenHi, 10.5f, FontStyle.Bold);
        btnSaveCode.Size = new Size(110,40);
        btnSaveCode.Location = new Point(238,516);
        btnSaveCode.Click += OnSaveCode;
        form.Controls.Add(btnSaveCode);
        Round(btnSaveCode,12);

        btnSend = MakeButton("Versturen naar Energiebeheer", GreenDk, GreenDkHi, 11f, FontStyle.Bold);
        btnSend.Size = new Size(260,50);
        btnSend.Location = new Point(452,511);
        btnSend.Click += OnSend;
        form.Controls.Add(btnSend);
        Round(btnSend,16);
        UpdateSend();

        // Bevestiging na succesvol versturen (verborgen tot het werk klaar is).
        lblDone = new Label();
        lblDone.Text = "";
        lblDone.Font = F(11f,FontStyle.Bold);
        lblDone.ForeColor = GreenDk;
        lblDone.AutoSize = false;
        lblDone.Location = new Point(28,510);
        lblDone.Size = new Size(680,50);
        lblDone.Visible = false;
        form.Controls.Add(lblDone);

        Application.Run(form);
    }

    static Button MakeButton(string text, Color back, Color hover, float size, FontStyle style){
        Button b = new Button();
        b.Text = text;
        b.Font = F(size, style);
        b.BackColor = back; b.ForeColor = Color.White;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = hover;
        b.FlatAppearance.MouseDownBackColor = hover;
        b.Cursor = Cursors.Hand;
        return b;
    }

    static void SetCodeBg(Color c){
        if (codePanel != null) codePanel.BackColor = c;
        if (txtCode != null) txtCode.BackColor = c;
    }
    static void UpdateSend(){
        if (btnSend == null) return;
        bool active = scanHasDevices && codeSaved;
        btnSend.BackColor = active ? GreenDk : SendOff;
        btnSend.ForeColor = Color.White;
        btnSend.Cursor = active ? Cursors.Hand : Cursors.Default;
        btnSend.FlatAppearance.MouseOverBackColor = active ? GreenDkHi : SendOff;
    }
    static void OnPaste(object sender, EventArgs e){
        try {
            if (Clipboard.ContainsText()) txtCode.Text = Clipboard.GetText().Trim();
        } catch { }
        txtCode.Focus();
    }
    static void OnSaveCode(object sender, EventArgs e){
        string v = txtCode.Text.Trim();
        if (System.Text.RegularExpressions.Regex.IsMatch(v,"^[A-Z0-9]{4}-[A-Z0-9]{4}$")){
            codeSaved = true;
            SetCodeBg(CodeOk);
            lblStatus.Text = "Koppelcode bevestigd.";
        } else {
            codeSaved = false;
            SetCodeBg(CodeRed);
            MessageBox.Show("Vul een geldige koppelcode in (bijvoorbeeld ABCD-EFGH). U vindt ze in uw controlepaneel.","Koppelcode",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        UpdateSend();
    }

    static void Round(Control c, int r)
    {
        GraphicsPath path = new GraphicsPath();
        int w = c.Width, h = c.Height;
        path.AddArc(0,0,r,r,180,90);
        path.AddArc(w-r,0,r,r,270,90);
        path.AddArc(w-r,h-r,r,r,0,90);
        path.AddArc(0,h-r,r,r,90,90);
        path.CloseFigure();
        c.Region = new Region(path);
    }

    static string GetLocalSubnet(){
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()){
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            IPInterfaceProperties props = ni.GetIPProperties();
            bool hasGateway = props.GatewayAddresses.Any(delegate(GatewayIPAddressInformation g){ return g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any); });
            if (!hasGateway) continue;
            foreach (UnicastIPAddressInformation ua in props.UnicastAddresses){
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                string ip = ua.Address.ToString();
                if (ip == "127.0.0.1" || ip.StartsWith("169.254.")) continue;
                string[] oct = ip.Split('.');
                return oct[0]+"."+oct[1]+"."+oct[2]+".0/24";
            }
        }
        return null;
    }

    static bool TryConnect(string ip,int port,int timeoutMs){
        using (Socket c = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp)){
            try {
                // Niet-blokkerend verbinden en in de kernel wachten (Mono's AsyncWaitHandle hangt aan de thread-pool)
                c.Blocking = false;
                try { c.Connect(IPAddress.Parse(ip),port); } catch (SocketException) {}
                if (c.Poll(timeoutMs*1000,SelectMode.SelectWrite) && (int)c.GetSocketOption(SocketOptionLevel.Socket,SocketOptionName.Error) == 0){
                    return true;
                }
            } catch {}
        }
        return false;
    }

    static string GuessType(List<int> ports){
        if (ports.Contains(502)) return "Omvormer / batterij (Modbus)";
        if (ports.Contains(1883)) return "Smappee (lokale meter)";
        if (ports.Contains(9000)) return "Laadpaal (OCPP)";
        if (ports.Contains(6053)) return "Slim apparaat (ESPHome)";
        if (ports.Contains(8080)) return "Laadpaal / omvormer (web-UI)";
        if (ports.Contains(80)||ports.Contains(443)) return "Slimme meter / web-UI";
        return "Onbekend apparaat";
    }

    class Found { public string ip; public List<int> ports; public string host; }

    static void OnScan(object sender, EventArgs e){
        btnScan.Enabled = false;
        scanHasDevices = false; UpdateSend();
        grid.Rows.Clear();
        lblStatus.Text = "Bezig met scannen van uw netwerk...";
        prog.Visible = true;

        string cidr = GetLocalSubnet();
        if (cidr == null){
            prog.Visible = false;
            MessageBox.Show("Kon uw netwerk niet bepalen.","Scan mislukt",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            lblStatus.Text = "Scan mislukt."; btnScan.Enabled = true;
            return;
        }
        string prefix = cidr.Substring(0,cidr.LastIndexOf('.')); // 192.168.x
        Task.Run(delegate(){
            ConcurrentBag<Found> found = new ConcurrentBag<Found>();
            Parallel.For(1,255,new ParallelOptions{MaxDegreeOfParallelism=64},delegate(int i){
                string ip = prefix + "." + i;
                List<int> open = new List<int>();
                foreach (int p in PortList) { if (TryConnect(ip,p,350)) open.Add(p); }
                if (open.Count>0){
                    string host = "";
                    try { host = Dns.GetHostEntry(ip).HostName; } catch {}
                    found.Add(new Found{ip=ip,ports=open,host=host});
                }
            });
            // sorteren op laatste octet
            var list = found.OrderBy(f=>int.Parse(f.ip.Split('.').Last())).ToList();
            // Alles terug naar UI-thread
            form.BeginInvoke((Action)delegate(){
                foreach (var f in list){
                    int idx = grid.Rows.Add();
                    grid.Rows[idx].Cells[0].Value = true;
                    grid.Rows[idx].Cells[1].Value = f.ip;
                    grid.Rows[idx].Cells[2].Value = GuessType(f.ports);
                    grid.Rows[idx].Cells[3].Value = f.host;
                    grid.Rows[idx].Cells[4].Value = string.Join(", ", f.ports);
                }
                grid.ClearSelection();
                try { grid.CurrentCell = null; } catch {}
                prog.Visible = false;
                if (list.Count==0) lblStatus.Text = "Geen energie-apparaten gevonden op " + cidr + ".";
                else { lblStatus.Text = "Gevonden op " + cidr + " : " + list.Count + " apparaat/apparaten. Controleer en verstuur."; scanHasDevices = true; }
                UpdateSend();
                btnScan.Enabled = true;
            });
        });
    }

    // Escape voor veilige JSON
    static string J(string s){
        if (s == null) return "";
        StringBuilder sb = new StringBuilder();
        foreach (char c in s){
            switch (c){
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default: if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4")); else sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    static void OnSend(object sender, EventArgs e){
        if (!scanHasDevices || !codeSaved) return;
        grid.EndEdit();
        string code = txtCode.Text.Trim();

        // Alleen aangevinkte rijen, en UITSLUITEND de weergegeven velden.
        List<string> selected = new List<string>();
        foreach (DataGridViewRow row in grid.Rows){
            object sendv = row.Cells[0].Value;
            if (!(sendv is bool) || !(bool)sendv) continue;
            string ip = Convert.ToString(row.Cells[1].Value);
            string type = Convert.ToString(row.Cells[2].Value);
            string host = Convert.ToString(row.Cells[3].Value);
            string ports = Convert.ToString(row.Cells[4].Value);
            selected.Add("{\"ip\":\""+J(ip)+"\",\"type\":\""+J(type)+"\",\"host\":\""+J(host)+"\",\"ports\":\""+J(ports)+"\"}");
        }
        if (selected.Count==0){
            MessageBox.Show("Vink minstens 1 apparaat aan om te versturen.","Niets geselecteerd",MessageBoxButtons.OK,MessageBoxIcon.Information);
            return;
        }

        string json = "{\"code\":\"" + J(code) + "\",\"host\":\"" + J(Environment.MachineName) + "\",\"devices\":[" + string.Join(",",selected) + "]}";

        btnSend.Enabled = false;
        lblStatus.Text = "Versturen...";
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ApiBase + "/api/connect/submit");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = 20000;
            byte[] body = Encoding.UTF8.GetBytes(json);
            req.ContentLength = body.Length;
            using (Stream rs = req.GetRequestStream()) { rs.Write(body,0,body.Length); }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()){ }
            // Koppelvelden verbergen en de bevestiging tonen
            lblCode.Visible = false;
            codePanel.Visible = false;
            btnSend.Visible = false;
            btnPaste.Visible = false;
            btnSaveCode.Visible = false;
            lblDone.Text = "✓ De gegevens zijn met succes naar uw controlepaneel verstuurd. U mag dit venster sluiten.";
            lblDone.Visible = true;
            lblStatus.Text = "";
        } catch (WebException we){
            string msg = we.Message;
            try { using (StreamReader sr = new StreamReader(we.Response.GetResponseStream())) msg = sr.ReadToEnd(); } catch {}
            MessageBox.Show("Versturen mislukt: "+msg+"\n\nControleer uw koppelcode en internetverbinding.","Mislukt",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            lblStatus.Text = "Versturen mislukt."; btnSend.Enabled = true;
        } catch (Exception ex){
            MessageBox.Show("Versturen mislukt: "+ex.Message,"Mislukt",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            lblStatus.Text = "Versturen mislukt."; btnSend.Enabled = true;
        }
    }
}
