/*
 * Provides the shared machinery for the form tests: an HTTP patch server and helpers that run each
 * test on one UI thread. PatchServer takes a free loopback port, serves the JSON-serialized
 * manifest at /manifest.json and registered files under /files/, and records each requested path.
 * TestSupport keeps a background STA thread with a WindowsFormsSynchronizationContext that runs
 * queued tests one at a time. A test queued through OnUiThread builds its form from a generated
 * settings file, pumps messages until the form reaches some state, and reads or invokes the form's
 * private members by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelmeTix.Tests
{
    /// <summary>Serves a manifest and its files on 127.0.0.1 and records what was asked for.</summary>
    internal sealed class PatchServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public PatchServer()
        {
            // Binding to port 0 lets the system choose a free port; the probe is stopped so
            // HttpListener can take that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            // Files are fetched from BaseUrl/files/, which matches the keys AddFile stores.
            Manifest.BaseUrl = BaseUrl + "files/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            // The serving loop runs on the thread pool until Dispose closes the listener.
            Task.Run(() => Serve());
        }

        public string BaseUrl { get; }

        public string ManifestUrl => BaseUrl + "manifest.json";

        public PatchManifest Manifest { get; } = new PatchManifest();

        public List<string> Requests { get; } = new List<string>();

        public PatchFileEntry AddFile(string path, string content, string modifiedUtc = "2020-01-02T03:04:05Z")
        {
            byte[] data = Encoding.UTF8.GetBytes(content);
            // Content is stored as UTF-8 bytes, and the size and hash are taken from those same
            // bytes, so the manifest entry matches what is served.
            Serve("files/" + path, data);
            PatchFileEntry entry = new PatchFileEntry { Path = path, Size = data.Length, Sha256 = Sha256(data), ModifiedUtc = modifiedUtc };
            Manifest.Files.Add(entry);
            return entry;
        }

        public void Serve(string path, byte[] data)
        {
            lock (files)
            {
                // Keys carry a leading slash so they compare directly with the request's
                // AbsolutePath; serving the same path again replaces its bytes.
                files["/" + path] = data;
            }
        }

        public static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Lower-case hex with no dashes, 64 characters for any input.
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose has closed the listener, which ends the loop.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string path = context.Request.Url.AbsolutePath;
                byte[] body;
                // One lock guards the file table, the Requests list and the manifest while it is
                // serialized, since tests add to them from another thread.
                lock (files)
                {
                    Requests.Add(path);
                    if (path == "/manifest.json")
                    {
                        MemoryStream json = new MemoryStream();
                        // The manifest is serialized anew for each request, so entries added after
                        // the server started are included.
                        new DataContractJsonSerializer(typeof(PatchManifest)).WriteObject(json, Manifest);
                        body = json.ToArray();
                    }
                    else if (!files.TryGetValue(path, out body))
                    {
                        // Unknown paths get 404 with an empty body.
                        context.Response.StatusCode = 404;
                        body = new byte[0];
                    }
                }

                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    internal static class TestSupport
    {
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        static TestSupport()
        {
            // One thread runs every form test. With parallel runs turned off for the assembly,
            // tests also never overlap.
            Thread ui = new Thread(() =>
            {
                // WinForms posts awaited continuations through this context, so they come back to
                // this thread and not to a pool thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action work in UiWork.GetConsumingEnumerable())
                {
                    work();
                }
            });
            // Background, so the endless loop does not keep the test process alive.
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>
        /// Runs a form test on the one thread that owns every form, as the launcher's own message
        /// loop thread does: WinForms posts the check's continuations back to that thread.
        /// </summary>
        public static void OnUiThread(Action test)
        {
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try
                    {
                        test();
                    }
                    catch (Exception ex)
                    {
                        // The exception is captured here and rethrown on the calling thread with
                        // its original stack, so xUnit reports the failure against the right test.
                        error = ExceptionDispatchInfo.Capture(ex);
                    }

                    done.Set();
                });
                // Blocks the runner's thread until the UI thread has finished this test.
                done.Wait();
            }

            if (error != null)
            {
                error.Throw();
            }
        }

        public static string NewFolder()
        {
            // A new GUID for each call keeps each test's folder apart.
            string dir = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes a settings file in the folder; gameRoot is its "game" subfolder unless the extra keys say.</summary>
        public static string WriteConfig(string dir, string manifestUrl, string extraJson = "")
        {
            string path = Path.Combine(dir, "launcher.config.json");
            // Adds gameRoot game only when the extra keys do not set gameRoot, which avoids a
            // duplicate key. extraJson must be comma-separated key/value pairs without braces, and
            // nothing in it or in manifestUrl is escaped.
            string gameRoot = extraJson.Contains("\"gameRoot\"") ? string.Empty : ",\"gameRoot\":\"game\"";
            File.WriteAllText(path, "{\"manifestUrl\":\"" + manifestUrl + "\"" + gameRoot +
                (extraJson.Length > 0 ? "," + extraJson : string.Empty) + "}");
            return path;
        }

        /// <summary>The real form, made from a settings file in the folder as Program makes it, and shown.</summary>
        public static MainForm OpenForm(string dir, string manifestUrl, string extraJson = "")
        {
            string configPath = WriteConfig(dir, manifestUrl, extraJson);
            // configPath is already absolute, so Load's Path.Combine keeps it as is; dir also
            // serves as the form's base folder.
            MainForm form = new MainForm(LauncherConfig.Load(configPath, dir), dir);
            form.Show();
            // Lets the form handle the messages from Show before the test touches it.
            Application.DoEvents();
            return form;
        }

        public static void PumpUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                // The caller is itself on the UI thread, so without pumping here the form's posted
                // continuations would never run and the condition would never change. A failed
                // assert ends the test with the message "timed out".
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Get<T>(object target, string name)
        {
            Type type = target.GetType();
            // Fields are tried first, so a private instance field wins over a property of the same
            // name.
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                return (T)field.GetValue(target);
            }

            // If neither exists, GetProperty returns null and this call throws.
            return (T)type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>Calls a private or protected method, such as a control's OnMouseEnter.</summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target.GetType();
            // Walks up the base types until one declares the non-public method, so a protected
            // member such as Control.OnMouseEnter is found from a derived control. A name that no
            // type declares runs past object to a null type and throws.
            while (type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) == null)
            {
                type = type.BaseType;
            }

            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Invoke(target, args);
        }

        public static string Status(MainForm form)
        {
            return Get<Label>(form, "statusText").Text;
        }

        public static void Click(MainForm form, string button)
        {
            Get<Button>(form, button).PerformClick();
        }

        public static bool StartUsable(MainForm form)
        {
            // Start counts as usable only when the form allows it and no check is running.
            return Get<bool>(form, "canStartGame") && !Get<bool>(form, "running");
        }
    }
}
