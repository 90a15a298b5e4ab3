// Stand-in for the client application's setup (Klient_x64\setup.exe and Klient_x86\setup.exe of
// the installation media): it installs a placeholder PartnerLink.Win.exe, not the application,
// with its PartnerLink.Win.exe.config, and registers it where the installer looks for it. The
// architecture is that of the media folder it runs in.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;

namespace KlientSetupStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The installer starts the setup in its own folder, Klient_x64 or Klient_x86.
            string arch = Directory.GetCurrentDirectory().EndsWith("x86") ? "x86" : "x64";
            string installDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PartnerLink 2.0", arch);
            Directory.CreateDirectory(installDirectory);
            string exe = Path.Combine(installDirectory, "PartnerLink.Win.exe");
            File.WriteAllText(exe, "PartnerLink 2.0 placeholder");

            // instanceDbPartnerLink="…" loginDbPartnerLink="…" passwordDbPartnerLink="…"
            var values = args.Select(a => a.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1].Trim('"'));
            string connectionString = values.ContainsKey("instanceDbPartnerLink")
                ? $@"Data Source=.\{values["instanceDbPartnerLink"]}; User ID={values["loginDbPartnerLink"]}; Password={values["passwordDbPartnerLink"]}; Initial Catalog=PartnerLink;"
                : @"Data Source=.\SQLEXPRESS; Integrated Security=True; Initial Catalog=PartnerLink;";
            new XDocument(new XElement("configuration", new XElement("connectionStrings", new XElement("add",
                new XAttribute("name", "PartnerLinkEntities"), new XAttribute("connectionString", connectionString), new XAttribute("providerName", "System.Data.EntityClient")))))
                .Save(exe + ".config");

            string key = (arch == "x86" && Environment.Is64BitOperatingSystem ? @"SOFTWARE\WOW6432Node\" : @"Software\") + @"ZallaDor\PartnerLink 2.0";
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
            {
                registryKey.SetValue("ApplicationPath", exe);
                registryKey.SetValue("InstallDirectory", installDirectory);
                registryKey.SetValue("CurrentVersion", "2.0");
                registryKey.SetValue("Architecture", arch);
            }
        }
    }
}
