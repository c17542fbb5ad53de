/*
 * Runs a Windows Forms window that lists network interfaces and their DNS servers, applies DNS
 * servers to chosen interfaces and pings a server. Each provider button looks up a comma-separated
 * address list in the application settings and passes it to impostadns, which filters interfaces
 * by the check boxes and calls netsh once or twice per interface through eseguinetsh. The
 * custom-address buttons first build an address from four text boxes with leggiippersonalizzato
 * and stop if it returns null. Every result or error is shown through scriviconsole.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace DNSChanger
{
    public partial class MyForm : Form
    {
        public MyForm()
        {
            InitializeComponent();
        }

        private void leggiinterfacce()
        {
            foreach (NetworkInterface interfaccia in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adds one entry per interface after whatever the combo box already holds, since
                // nothing clears it first.
                comboBox1.Items.Add(interfaccia.Name + " - " + interfaccia.NetworkInterfaceType);
            }
        }

        private void funzionerilevadnsinuso()
        {
            foreach (NetworkInterface interfaccia in NetworkInterface.GetAllNetworkInterfaces())
            {
                // An interface with no DNS servers adds no line, and one with two servers adds
                // two.
                foreach (System.Net.IPAddress dns in interfaccia.GetIPProperties().DnsAddresses)
                {
                    comboBox1.Items.Add(interfaccia.Name + ": " + dns);
                }
            }
        }

        private void aiuto_Click(object sender, EventArgs e)
        {
            Process.Start("msedge", "http://www.sviluppatore.example");
        }

        private void Cloudflare_Click(object sender, EventArgs e) { impostadns(indirizziprovider("Cloudflare")); }

        private void Google_Click(object sender, EventArgs e) { impostadns(indirizziprovider("Google")); }

        private void Cisco_Click(object sender, EventArgs e) { impostadns(indirizziprovider("Cisco")); }

        private void Quad9_Click(object sender, EventArgs e) { impostadns(indirizziprovider("Quad9")); }

        private void Comodo_Click(object sender, EventArgs e) { impostadns(indirizziprovider("Comodo")); }

        private void AdGuard_Click(object sender, EventArgs e) { impostadns(indirizziprovider("AdGuard")); }

        private void IpPersonalizzato_Click(object sender, EventArgs e)
        {
            string indirizzo = leggiippersonalizzato();
            if (indirizzo != null)
            {
                impostadns(new[] { indirizzo });
            }
        }

        private void PerformanceCloudFlare_Click(object sender, EventArgs e) { testperformance("Cloudflare", indirizziprovider("Cloudflare")[0]); }

        private void PerformanceGoogle_Click(object sender, EventArgs e) { testperformance("Google", indirizziprovider("Google")[0]); }

        private void PerformanceCisco_Click(object sender, EventArgs e) { testperformance("Cisco", indirizziprovider("Cisco")[0]); }

        private void PerformanceQuad9_Click(object sender, EventArgs e) { testperformance("Quad9", indirizziprovider("Quad9")[0]); }

        private void PerformanceComodo_Click(object sender, EventArgs e) { testperformance("Comodo", indirizziprovider("Comodo")[0]); }

        private void PerformanceAdGuard_Click(object sender, EventArgs e) { testperformance("AdGuard", indirizziprovider("AdGuard")[0]); }

        private void PerformanceIpPersonalizzato_Click(object sender, EventArgs e)
        {
            string indirizzo = leggiippersonalizzato();
            if (indirizzo != null)
            {
                testperformance("IP Personalizzato", indirizzo);
            }
        }

        // "primario,secondario" dalle impostazioni (App.config)
        private static string[] indirizziprovider(string provider)
        {
            return ConfigurationManager.AppSettings[provider].Split(',');
        }

        private string leggiippersonalizzato()
        {
            // byte.TryParse rejects empty text and values above 255, and a rejected field becomes
            // null. Each accepted field is rewritten from the parsed number, so "007" becomes "7".
            string[] numeri = new[] { ip1, ip2, ip3, ip4 }.Select(campo => byte.TryParse(campo.Text, out byte numero) ? numero.ToString() : null).ToArray();
            if (numeri.Contains(null))
            {
                scriviconsole("IP personalizzato non valido: ogni campo deve essere un numero da 0 a 255");
                return null;
            }
            return string.Join(".", numeri);
        }

        private void impostadns(string[] indirizzi)
        {
            if (!checkWifi.Checked && !checkEthernet.Checked && !checkBoxTutte.Checked)
            {
                scriviconsole("Scegli le interfacce: Wireless, Ethernet o Tutte le Interfacce di rete");
                return;
            }
            string risultato = "";
            foreach (NetworkInterface interfaccia in NetworkInterface.GetAllNetworkInterfaces())
            {
                // An interface passes when Tutte is checked or when its type matches a checked
                // box. With both Wireless and Ethernet checked, both kinds pass. Loopback and
                // other types pass only under Tutte.
                if (!checkBoxTutte.Checked
                    && !(checkWifi.Checked && interfaccia.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    && !(checkEthernet.Checked && interfaccia.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
                {
                    continue;
                }
                // The static form replaces the interface's DNS list with the primary alone.
                string errore = eseguinetsh("interface ip set dns name=\"" + interfaccia.Name + "\" static " + indirizzi[0]);
                // The secondary is added only after the primary succeeded. A one-element array
                // from the custom address therefore sets a single server.
                if (errore == null && indirizzi.Length > 1)
                {
                    errore = eseguinetsh("interface ip add dns name=\"" + interfaccia.Name + "\" " + indirizzi[1] + " index=2");
                }
                // Each interface that passed the filter adds one line, holding either the netsh
                // error or the full list applied.
                risultato += interfaccia.Name + ": " + (errore ?? "DNS impostati " + string.Join(", ", indirizzi)) + "\n";
            }
            scriviconsole(risultato == "" ? "Nessuna interfaccia del tipo scelto" : risultato);
        }

        // null se netsh riesce, altrimenti ciò che ha scritto
        private static string eseguinetsh(string argomenti)
        {
            ProcessStartInfo avvio = new ProcessStartInfo("netsh", argomenti) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (Process netsh = Process.Start(avvio))
            {
                // Reading all output before WaitForExit keeps a full pipe buffer from stalling the
                // child. Only standard output is captured, so anything netsh writes to standard
                // error is not shown.
                string uscita = netsh.StandardOutput.ReadToEnd();
                netsh.WaitForExit();
                return netsh.ExitCode == 0 ? null : "errore di netsh: " + uscita.Trim();
            }
        }

        private void testperformance(string nome, string indirizzo)
        {
            using (Ping ping = new Ping())
            {
                // Send blocks the UI thread until a reply arrives or the default timeout expires.
                PingReply risposta = ping.Send(indirizzo);
                scriviconsole(nome + " (" + indirizzo + "): " + (risposta.Status == IPStatus.Success ? risposta.RoundtripTime + " ms" : risposta.Status.ToString()));
            }
        }

        private void scriviconsole(string testo)
        {
            // Both labels are made visible on every message, and the text replaces the previous
            // one instead of adding to it.
            label5.Visible = true;
            risultatolabel.Visible = true;
            risultatolabel.Text = testo;
        }
    }
}
