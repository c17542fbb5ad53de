/*
 * Tests MyForm end to end by clicking its buttons with PerformClick and reading back
 * risultatolabel, the combo box and files on disk. xUnit creates a new class instance for each
 * test, so each test gets a new temporary folder and a newly shown form, and Dispose removes both.
 * The netsh and msedge processes that the form starts inherit the environment variables set in the
 * constructor, and the tests expect them to leave per-interface DNS lists and a URL log in that
 * folder. The assertions assume a loopback interface named "lo" that answers pings.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DNSChanger.Tests
{
    // Ogni test usa MyForm come la crea Program; netsh e msedge sono i sostituti di stubs/ sul PATH,
    // e tests/App.config punta i provider a indirizzi di loopback.
    public class MyFormTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps parallel or leftover runs from sharing a folder.
        /// </summary>
        private readonly string cartella = Path.Combine(Path.GetTempPath(), "dnschanger-test-" + Guid.NewGuid().ToString("N"));
        private readonly MyForm form = new MyForm();

        public MyFormTests()
        {
            Directory.CreateDirectory(cartella);
            Environment.SetEnvironmentVariable("NETSH_DNS", Path.Combine(cartella, "netsh-dns"));
            Environment.SetEnvironmentVariable("MSEDGE_LOG", Path.Combine(cartella, "msedge.log"));
            // Showing the form makes its buttons visible, and PerformClick needs that before it
            // raises Click.
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(cartella, true);
        }

        /// <summary>
        /// Looks only at the form's direct children by Name. An unknown name yields null, and the
        /// next member access throws.
        /// </summary>
        private T Controllo<T>(string nome) where T : Control => (T)form.Controls[nome];

        private void Clic(string nome) => Controllo<Button>(nome).PerformClick();

        private string Console => Controllo<Label>("risultatolabel").Text;

        private string[] DnsDi(string interfaccia)
        {
            string file = Path.Combine(cartella, "netsh-dns", interfaccia);
            // A missing file means no DNS list was written for that interface, and it is returned
            // as an empty array.
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        private void ScriviIp(params string[] campi)
        {
            // Expects at least four strings, one per ip text box. Fewer throws
            // IndexOutOfRangeException.
            for (int i = 0; i < 4; i++)
            {
                Controllo<TextBox>("ip" + (i + 1)).Text = campi[i];
            }
        }

        private string[] Elementi() => Controllo<ComboBox>("comboBox1").Items.Cast<string>().ToArray();

        [Fact]
        public void RilevaInterfacce_elenca_nome_e_tipo_di_ogni_interfaccia()
        {
            Clic("rilevainterfaccerete");

            Assert.Contains("lo - Loopback", Elementi());
            Assert.Equal(NetworkInterface.GetAllNetworkInterfaces().Length, Elementi().Length);
        }

        [Fact]
        public void RilevaDnsInUso_elenca_i_server_dns_di_ogni_interfaccia()
        {
            Clic("rilevadnsinuso");

            string[] attesi = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(i => i.GetIPProperties().DnsAddresses.Select(dns => i.Name + ": " + dns)).ToArray();
            // Stops the test from passing when there are no DNS servers at all and both sides
            // would be empty.
            Assert.NotEmpty(attesi);
            Assert.Equal(attesi, Elementi());
        }

        [Fact]
        public void Aiuto_apre_la_pagina_di_aiuto_in_edge()
        {
            Clic("aiuto");

            string registro = Path.Combine(cartella, "msedge.log");
            // Process.Start returns without waiting, so the log is polled up to 100 times at 100
            // ms, about ten seconds.
            for (int i = 0; i < 100 && !File.Exists(registro); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(new[] { "http://www.sviluppatore.example" }, File.ReadAllLines(registro));
        }

        /// <summary>
        /// Each row must match that provider's entry in tests/App.config, primary first.
        /// </summary>
        [Theory]
        [InlineData("Cloudflare", "127.0.0.1", "127.0.0.11")]
        [InlineData("Google", "127.0.0.2", "127.0.0.12")]
        [InlineData("Cisco", "127.0.0.3", "127.0.0.13")]
        [InlineData("Quad9", "127.0.0.4", "127.0.0.14")]
        [InlineData("Comodo", "127.0.0.5", "127.0.0.15")]
        [InlineData("AdGuard", "127.0.0.6", "127.0.0.16")]
        public void Provider_imposta_primario_e_secondario_su_tutte_le_interfacce(string pulsante, string primario, string secondario)
        {
            Controllo<CheckBox>("checkBoxTutte").Checked = true;

            Clic(pulsante);

            // Lines in the file follow the order of the two netsh calls, set and then add.
            Assert.Equal(new[] { primario, secondario }, DnsDi("lo"));
            Assert.Contains("lo: DNS impostati " + primario + ", " + secondario, Console);
        }

        [Fact]
        public void Interfacce_Ethernet_cambia_solo_le_interfacce_ethernet()
        {
            Controllo<CheckBox>("checkEthernet").Checked = true;

            Clic("Google");

            string[] ethernet = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.NetworkInterfaceType == NetworkInterfaceType.Ethernet).Select(i => i.Name).ToArray();
            Assert.NotEmpty(ethernet);
            Assert.All(ethernet, nome => Assert.Equal(new[] { "127.0.0.2", "127.0.0.12" }, DnsDi(nome)));
            // lo is Loopback, not Ethernet, so the filter skips it and no file is written for it.
            Assert.Empty(DnsDi("lo"));
        }

        [Fact]
        public void IpPersonalizzato_imposta_l_indirizzo_scritto()
        {
            Controllo<CheckBox>("checkBoxTutte").Checked = true;
            ScriviIp("127", "0", "0", "9");

            Clic("IpPersonalizzato");

            // A custom address runs only the set command, so the file holds one line.
            Assert.Equal(new[] { "127.0.0.9" }, DnsDi("lo"));
        }

        [Fact]
        public void Errori_di_scelta_e_di_indirizzo_non_cambiano_nulla_e_vanno_in_console()
        {
            // No check box is ticked yet, so impostadns stops before any netsh call.
            Clic("Cloudflare");
            Assert.StartsWith("Scegli le interfacce", Console);

            Controllo<CheckBox>("checkBoxTutte").Checked = true;
            ScriviIp("127", "0", "0", "");
            Clic("IpPersonalizzato");
            Assert.StartsWith("IP personalizzato non valido", Console);
            Assert.Empty(DnsDi("lo"));

            // Clearing the label shows that the next message is written fresh and is not left over
            // from the previous click.
            Controllo<Label>("risultatolabel").Text = "";
            ScriviIp("127", "0", "0", "256");
            // 256 overflows a byte, and the performance button uses the same validation.
            Clic("PerformanceIpPersonalizzato");
            Assert.StartsWith("IP personalizzato non valido", Console);
            Assert.True(Controllo<Label>("label5").Visible);
        }

        [Fact]
        public void Un_errore_di_netsh_va_in_console()
        {
            // No folder can be created under /dev/null, so netsh is expected to exit with a
            // non-zero code.
            Environment.SetEnvironmentVariable("NETSH_DNS", "/dev/null/dns");
            Controllo<CheckBox>("checkBoxTutte").Checked = true;

            Clic("Cloudflare");

            Assert.Contains("lo: errore di netsh: ", Console);
            Assert.DoesNotContain("impostati", Console);
        }

        [Theory]
        [InlineData("PerformanceCloudFlare", "Cloudflare", "127.0.0.1")]
        [InlineData("PerformanceGoogle", "Google", "127.0.0.2")]
        [InlineData("PerformanceCisco", "Cisco", "127.0.0.3")]
        [InlineData("PerformanceQuad9", "Quad9", "127.0.0.4")]
        [InlineData("PerformanceComodo", "Comodo", "127.0.0.5")]
        [InlineData("PerformanceAdGuard", "AdGuard", "127.0.0.6")]
        public void TestPerformance_mostra_il_tempo_di_risposta_del_primario(string pulsante, string provider, string primario)
        {
            Clic(pulsante);

            // Dots are escaped for the regex, and "\d+ ms" matches only a successful ping, so any
            // other status fails the test.
            Assert.Matches("^" + provider + @" \(" + primario.Replace(".", @"\.") + @"\): \d+ ms$", Console);
        }

        [Fact]
        public void TestPerformance_IpPersonalizzato_mostra_il_tempo_di_risposta()
        {
            ScriviIp("127", "0", "0", "7");

            Clic("PerformanceIpPersonalizzato");

            Assert.Matches(@"^IP Personalizzato \(127\.0\.0\.7\): \d+ ms$", Console);
        }
    }
}
