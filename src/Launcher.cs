/*
 * Brings the game folder in line with a server manifest and then starts the game. Main downloads
 * the manifest, keeps only entries whose paths stay inside the game folder, and checks each local
 * file against the expected size and CRC-32. A state file caches a signature for each file so
 * unchanged files skip rehashing. Missing or differing files are downloaded to a temporary name,
 * verified, and moved into place, while a small window shows progress. If the manifest cannot be
 * fetched or parsed, the update is skipped and the existing files are launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

/*
 * Jaldevo launcher.
 * 1) Contacta o servidor (manifesto) -> baixa o que faltar:
 *    faltantes baixam, alterados so na data sao revalidados por CRC.
 * 2) Sem servidor: usa o que ja esta na pasta.
 * 3) Abre o Jaldevo.exe.
 */
internal static class Launcher
{
    /// <summary>
    /// Read once at startup; the environment variable, when set, replaces the built-in base URL for
    /// the manifest and every file.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("LAUNCHER_BASE_URL") ?? "https://gameupdates.example/updates/original/";

    /// <summary>
    /// One manifest entry: the expected CRC-32, the size in bytes, and a path relative to the game
    /// folder using '/' separators.
    /// </summary>
    private class Item
    {
        public string Path;
        public uint Crc;
        public long Size;
    }

    /// <summary>
    /// Lookup table for the reflected CRC-32 polynomial 0xEDB88320, built on the first call to Crc
    /// and reused after that.
    /// </summary>
    private static uint[] table;
    private static uint Crc(string path)
    {
        if (table == null)
        {
            table = new uint[256];
            for (uint c = 0; c < 256; c++)
            {
                uint d = c;
                for (int e = 0; e < 8; e++)
                    d = (d & 1) != 0 ? 0xEDB88320 ^ (d >> 1) : d >> 1;
                table[c] = d;
            }
        }
        // Standard CRC-32 starts at all ones and inverts the result at the end, so the value can
        // be compared with the hex CRC in the manifest.
        uint crc = 0xFFFFFFFF;
        byte[] buf = new byte[1024 * 1024];
        // FileShare.ReadWrite lets a file be hashed even while another process has it open for
        // writing.
        using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            int n;
            while ((n = f.Read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i++)
                    crc = table[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
        }
        return ~crc;
    }

    /// <summary>
    /// WinForms needs a single-threaded apartment for the window that show creates.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        string gameDir = AppDomain.CurrentDomain.BaseDirectory;
        string exe = Path.Combine(gameDir, "bin", "Jaldevo.exe");
        string state = Path.Combine(gameDir, "conf", "launcher_state.txt");

        Form form = null;
        Label status = null;
        ProgressBar bar = null;
        // The window is created lazily on the first call, so it only appears once the manifest has
        // been parsed. Without a message loop, DoEvents repaints it between the blocking steps. A
        // negative pct updates only the text.
        Action<string, int> show = delegate(string text, int pct)
        {
            if (form == null)
            {
                Application.EnableVisualStyles();
                form = new Form();
                form.Text = "Jaldevo";
                form.Width = 460;
                form.Height = 140;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.ControlBox = false;
                form.StartPosition = FormStartPosition.CenterScreen;
                status = new Label();
                status.Left = 15;
                status.Top = 15;
                status.Width = 420;
                status.Height = 20;
                bar = new ProgressBar();
                bar.Left = 15;
                bar.Top = 45;
                bar.Width = 415;
                bar.Height = 22;
                form.Controls.Add(status);
                form.Controls.Add(bar);
                form.Show();
            }
            status.Text = text;
            if (pct >= 0) bar.Value = Math.Min(100, pct);
            Application.DoEvents();
        };

        try
        {
            // This applies to the whole process, including the WebClient downloads further down.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            string manifest = System.Text.Encoding.UTF8.GetString(
                DownloadWithTimeout(BaseUrl + "manifest.txt?t=" + DateTime.UtcNow.Ticks, 10000));
            List<Item> items = new List<Item>();
            foreach (string ln in manifest.Split('\n'))
            {
                string l = ln.Trim();
                if (l.Length == 0) continue;
                // The split is capped at three parts so the path may contain spaces, e.g. "1a2b
                // 2048 data/my file.pak" gives CRC 0x1a2b, size 2048, path "data/my file.pak". Bad
                // hex or a bad size throws and ends the update at the outer catch.
                string[] p = l.Split(new char[] { ' ' }, 3);
                if (p.Length < 3) continue;
                Item it = new Item();
                it.Crc = Convert.ToUInt32(p[0], 16);
                it.Size = long.Parse(p[1]);
                it.Path = p[2];
                // Entries whose path resolves outside the game folder are dropped.
                if (ResolveInside(gameDir, it.Path) == null) continue;
                items.Add(it);
            }

            Dictionary<string, string> known = new Dictionary<string, string>();
            // Each line holds path, a tab, then the signature "crcHex|length|lastWriteTicks".
            // Later lines with the same path overwrite earlier ones.
            if (File.Exists(state))
                foreach (string ln in File.ReadAllLines(state))
                {
                    int i = ln.IndexOf('\t');
                    if (i > 0) known[ln.Substring(0, i)] = ln.Substring(i + 1);
                }

            show("Verificando arquivos...", 0);
            List<Item> missing = new List<Item>();
            int done = 0;
            foreach (Item it in items)
            {
                string path = Path.Combine(gameDir, it.Path.Replace('/', Path.DirectorySeparatorChar));
                bool ok = false;
                FileInfo fi = new FileInfo(path);
                if (fi.Exists && fi.Length == it.Size)
                {
                    // The signature matches only if the expected CRC, the size and the
                    // modification time are all unchanged, so a touched file is hashed again.
                    string sig = it.Crc.ToString("x") + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                    string prev;
                    if (known.TryGetValue(it.Path, out prev) && prev == sig)
                        ok = true;
                    else if (Crc(path) == it.Crc)
                    {
                        ok = true;
                        known[it.Path] = sig;
                    }
                }
                if (!ok) missing.Add(it);
                // Progress is updated every 200 files, e.g. 400 of 1000 checked shows 40%.
                if (++done % 200 == 0) show("Verificando arquivos...", done * 100 / items.Count);
            }

            int n = 0;
            foreach (Item it in missing)
            {
                // Percent of downloads started so far, e.g. the second of four files shows 25%.
                show("Baixando " + it.Path, n * 100 / missing.Count);
                string path = Path.Combine(gameDir, it.Path.Replace('/', Path.DirectorySeparatorChar));
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Downloading to a side file leaves the existing file untouched until the new
                    // copy passes the size and CRC checks.
                    string tmp = path + ".novo";
                    string[] segs = it.Path.Split('/');
                    // Each segment is escaped separately so the '/' separators stay in the URL.
                    for (int i = 0; i < segs.Length; i++) segs[i] = Uri.EscapeDataString(segs[i]);
                    using (WebClient dl = new WebClient())
                        dl.DownloadFile(BaseUrl + "files/" + string.Join("/", segs), tmp);
                    if (new FileInfo(tmp).Length != it.Size || Crc(tmp) != it.Crc)
                    {
                        File.Delete(tmp);
                        throw new InvalidDataException(it.Path);
                    }
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                    FileInfo fi = new FileInfo(path);
                    // The signature is taken after the move so it holds the new file's
                    // modification time.
                    known[it.Path] = it.Crc.ToString("x") + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                }
                catch { }
                n++;
            }
            try
            {
                // Known signatures are written back, including those added during verification and
                // download.
                Directory.CreateDirectory(Path.GetDirectoryName(state));
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (KeyValuePair<string, string> kv in known)
                    sb.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
                File.WriteAllText(state, sb.ToString());
            }
            catch { }
        }
        catch { }

        // After any failure the launcher still tries to start whatever is on disk.
        if (form != null) form.Close();
        if (!File.Exists(exe))
        {
            MessageBox.Show("Nao encontrei bin\\Jaldevo.exe. Reinstale o jogo pelo instalador.",
                "Jaldevo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        ProcessStartInfo psi = new ProcessStartInfo(exe);
        // The game starts with bin as its working directory, and the launcher does not wait for it
        // to exit.
        psi.WorkingDirectory = Path.GetDirectoryName(exe);
        Process.Start(psi);
    }

    /// <summary>
    /// Returns the full path only when rel lands under baseDir after "." and ".." are resolved,
    /// otherwise null. The trailing separator stops a sibling such as "game2" from matching root
    /// "game".
    /// </summary>
    private static string ResolveInside(string baseDir, string rel)
    {
        string root = Path.GetFullPath(baseDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    private static byte[] DownloadWithTimeout(string url, int ms)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        // The same limit covers waiting for the response and each read of the body.
        req.Timeout = ms;
        req.ReadWriteTimeout = ms;
        using (WebResponse r = req.GetResponse())
        using (Stream s = r.GetResponseStream())
        using (MemoryStream memory = new MemoryStream())
        {
            s.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
