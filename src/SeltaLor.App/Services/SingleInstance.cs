using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace SeltaLor.App.Services
{
    /// <summary>
    /// Instance unique par utilisateur et par session (mutex nommé) avec transmission du chemin à
    /// ouvrir vers l'instance déjà lancée via un pipe nommé (tuyau nommé). Le tuyau n'est exposé
    /// qu'à l'utilisateur courant (DACL).
    /// </summary>
    internal static class SingleInstance
    {
        // Portée utilisateur et session Windows, afin que deux sessions parallèles d'un même
        // compte (Citrix/RDS) aient chacune leur propre instance.
        private static readonly string Scope = BuildScope();
        /// <summary>
        /// The "Local\" prefix limits the mutex to the current session's namespace. Scope also adds
        /// the user name and session id.
        /// </summary>
        private static readonly string MutexName = "Local\\SeltaLor.SingleInstance." + Scope;
        private static readonly string PipeName = "SeltaLor.OpenFile." + Scope;
        private static Mutex _mutex;

        private static string BuildScope()
        {
            string raw = System.Environment.UserName ?? "user";
            StringBuilder sb = new StringBuilder(raw.Length + 8);
            // Any character other than a letter or digit is replaced, so the name is valid inside
            // mutex and pipe names.
            foreach (char c in raw) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            if (sb.Length == 0) sb.Append("user");
            int session = 0;
            try { session = System.Diagnostics.Process.GetCurrentProcess().SessionId; } catch { }
            sb.Append('.').Append(session);
            return sb.ToString();
        }

        /// <summary>Tente de prendre possession de l'instance unique. Faux s'il en existe déjà une.</summary>
        public static bool TryAcquire()
        {
            try
            {
                // The mutex is kept in a static field so it stays held for the whole process
                // lifetime.
                _mutex = new Mutex(true, MutexName, out bool createdNew);
                if (createdNew)
                {
                    return true;
                }
                // This process is not the owner, so its handle is released at once.
                _mutex.Dispose();
                _mutex = null;
                return false;
            }
            catch
            {
                // Contrôle d'accès imprévu : ne pas empêcher le démarrage.
                return true;
            }
        }

        /// <summary>Envoie le chemin à l'instance déjà lancée. Faux si aucune instance ne répond.</summary>
        public static bool Forward(string path)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // The connect waits at most 2 s. A timeout counts as "no instance" and the
                    // caller gets false.
                    client.Connect(2000);
                    using (StreamWriter writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true })
                    {
                        // The path is sent as a single UTF-8 line without a BOM. The reader
                        // expects exactly this framing.
                        writer.WriteLine(path ?? "");
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Démarre l'écoute d'arrière-plan ; <paramref name="onPath"/> est rappelé pour chaque chemin reçu.</summary>
        public static void StartServer(Action<string> onPath)
        {
            if (onPath == null)
            {
                return;
            }
            // This is a background thread, so it does not keep the process alive when the
            // application exits.
            Thread thread = new Thread(() => ServerLoop(onPath))
            {
                IsBackground = true,
                Name = "SeltaLor-SingleInstance"
            };
            thread.Start();
        }

        private static NamedPipeServerStream CreateServer()
        {
            // Le tuyau est local ET limité à l'utilisateur courant : un processus d'un autre
            // compte ne peut pas s'y connecter pour injecter un chemin. Si la DACL ne peut être
            // appliquée, repli sur un tuyau aux droits par défaut.
            try
            {
                // The only rule grants full control to the current user's SID. Other accounts are
                // not granted access.
                SecurityIdentifier user = (WindowsIdentity.GetCurrent())?.User;
                if (user != null)
                {
                    PipeSecurity security = new PipeSecurity();
                    security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
                    // Allowing at most one instance means the pipe serves one client at a time.
                    // The loop recreates it after each client.
                    return new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
                }
            }
            catch
            {
            }
            return new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None);
        }

        /// <summary>
        /// Each iteration handles one client and reads one line. onPath runs on this background
        /// thread, so the caller must dispatch to the UI itself.
        /// </summary>
        private static void ServerLoop(Action<string> onPath)
        {
            while (true)
            {
                try
                {
                    using (NamedPipeServerStream server = CreateServer())
                    {
                        server.WaitForConnection();
                        using (StreamReader reader = new StreamReader(server, new UTF8Encoding(false)))
                        {
                            string path = reader.ReadLine();
                            try
                            {
                                // An exception thrown by the callback is swallowed so the listener
                                // keeps running.
                                onPath(path ?? "");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                    // The pause after a failure prevents a busy loop when the pipe cannot be
                    // created, for example while its name is still in use.
                    try { Thread.Sleep(200); } catch { }
                }
            }
        }
    }
}
