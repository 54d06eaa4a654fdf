// Stand-in for the Sim Kit desktop app ("ZALSALIO Sim Kit.exe"), a host program that is not
// rebuilt here. Built per version by stubs/payload.sh; its assembly version is the payload's.
//   --zalsalio-install-health          writes its version to ZALSALIO_UPDATE_READINESS_PATH, exits 0
//   --zalsalio-update-integrations … --local-data B64
//                                      prints SIMKIT_INTEGRATION_UPDATE:<name> for each integration
//                                      the update preferences turn on, exits 0
//   (no argument)                      shows a small window named after its version and serves
//                                      POST http://127.0.0.1:38529/api/shutdown, which closes it;
//                                      a second start while one runs exits (single instance)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class SimKitApp
{
    static string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }

    [STAThread]
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "--zalsalio-install-health") >= 0)
        {
            File.WriteAllText(Environment.GetEnvironmentVariable("ZALSALIO_UPDATE_READINESS_PATH"), Version);
            return 0;
        }
        if (Array.IndexOf(args, "--zalsalio-update-integrations") >= 0)
        {
            var index = Array.IndexOf(args, "--local-data");
            var localData = Encoding.UTF8.GetString(Convert.FromBase64String(args[index + 1]));
            var path = Path.Combine(localData, "ZALSALIO Sim Kit", "Updates", "automatic-update-preferences.json");
            var document = File.Exists(path) ? new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object> : null;
            object integrations;
            var choices = document != null && document.TryGetValue("integrations", out integrations) ? integrations as Dictionary<string, object> : null;
            foreach (var name in new[] { "simhub", "obs", "streamDeck" })
            {
                object on;
                if (choices == null || choices.TryGetValue(name, out on) && on is bool && (bool)on)
                {
                    Console.WriteLine("SIMKIT_INTEGRATION_UPDATE:" + name);
                }
            }
            return 0;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:38529/");
        try { listener.Start(); }
        catch (Exception) { return 0; } // Another instance serves the port.
        var window = new Form { Text = "ZALSALIO Sim Kit " + Version, ClientSize = new Size(360, 120) };
        window.Controls.Add(new Label { Text = "ZALSALIO Sim Kit " + Version, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                var shutdown = context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/api/shutdown";
                context.Response.StatusCode = shutdown ? 200 : 404;
                context.Response.Close();
                if (shutdown)
                {
                    window.BeginInvoke((Action)window.Close);
                    return;
                }
            }
        }) { IsBackground = true }.Start();
        Application.Run(window);
        listener.Close();
        return 0;
    }
}
