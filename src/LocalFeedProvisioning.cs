/*
 * Holds two cooperating pieces. LocalFeedQA is a single-thread HTTP responder on a loopback port:
 * it serves one fixed body and records whether each request carried the expected request line and
 * bearer token. FeedProvision manages a directory under local application data that only the
 * current user and SYSTEM can access. Prepare creates a 4096-bit RSA key, stores the private half
 * under DPAPI and writes state.json plus a receipt holding the public key. Open then needs
 * request.bin present: it checks the state's SID and expiry, decrypts the request and matches its
 * nonce. Finish writes result.json and deletes the request, key and state files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace FenveBex
{
    internal sealed class LocalFeedQA : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Thread worker;
        private volatile bool closed;
        internal string Url;
        internal string Token;
        internal string Body;
        internal string ContentType = "application/json; charset=utf-8";
        internal string ExpectedRequest = "GET /machines/v1/feed HTTP/1.1";
        internal string PostedBody = "";
        internal int Status = 200;
        internal int Requests;
        /// <summary>
        /// Authenticated starts true and is only ever combined with &amp;= or set to false, so it
        /// reports whether every request so far passed. With PublicResource set, a request passes
        /// only if it sends no Authorization header at all.
        /// </summary>
        internal bool Authenticated = true, PublicResource, HadAuthorization;
        internal LocalFeedQA(string body)
        {
            Body = body;
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // 32 random bytes in unpadded base64url give a 43-character token.
            Token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Port 0 lets the OS choose a free port; Url is built from the port actually bound
            // after Start.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/machines/v1/feed";
            worker = new Thread(Serve);
            worker.Start();
        }
        private void Serve()
        {
            // Connections are served one at a time, with one request and one response each. After
            // Dispose stops the listener, AcceptTcpClient throws; because closed is already true,
            // that exception does not clear Authenticated, and the loop ends.
            while (!closed)
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        client.ReceiveTimeout = 5000; client.SendTimeout = 5000;
                        using (NetworkStream stream = client.GetStream())
                        using (StreamReader reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true))
                        {
                            string requestLine = reader.ReadLine(), line; bool authorized = false; bool hadAuthorization = false; int contentLength = 0;
                            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                            {
                                if (line.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase)) hadAuthorization = true;
                                // The token match is exact and case-sensitive, including the
                                // single space after "Bearer".
                                if (line == "Authorization: Bearer " + Token) authorized = true;
                                // Substring(15) skips the 15 characters of "Content-Length:". A
                                // value that does not parse sets contentLength to 0, so no body is
                                // read, and a later duplicate header overrides an earlier one.
                                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(line.Substring(15).Trim(), out contentLength);
                            }
                            // Lengths above 1 MiB throw into the catch, which sends no response
                            // and clears Authenticated unless the listener is closing.
                            if (contentLength < 0 || contentLength > 1048576) throw new InvalidDataException();
                            if (contentLength > 0)
                            {
                                char[] content = new char[contentLength]; int offset = 0, part;
                                while (offset < contentLength && (part = reader.Read(content, offset, contentLength - offset)) > 0) offset += part;
                                PostedBody = new string(content, 0, offset);
                            }
                            HadAuthorization |= hadAuthorization;
                            Authenticated &= (PublicResource ? !hadAuthorization : authorized) && requestLine == ExpectedRequest;
                            Requests++;
                            byte[] data = Encoding.UTF8.GetBytes(Body);
                            string head = "HTTP/1.1 " + Status + " " + (Status == 200 ? "OK" : "QA status") +
                                          "\r\nContent-Type: " + ContentType + "\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n";
                            byte[] headers = Encoding.ASCII.GetBytes(head);
                            stream.Write(headers, 0, headers.Length); stream.Write(data, 0, data.Length);
                        }
                    }
                }
                catch (Exception) { if (!closed) Authenticated = false; }
            }
        }
        /// <summary>
        /// closed is set before Stop so the exception Stop causes in Serve is ignored. If the
        /// worker does not finish within 5 seconds, InvalidOperationException is thrown.
        /// </summary>
        public void Dispose()
        {
            closed = true;
            listener.Stop();
            if (!worker.Join(5000)) throw new InvalidOperationException();
        }
    }

    internal static class FeedProvision
    {
        internal static string Root
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenveBex",
                                    "feed-provision");
            }
        }
        /// <summary>
        /// Read once when the type initialises; -1 if the process cannot be queried. Interactive
        /// also excludes session 0, the Windows services session.
        /// </summary>
        private static readonly int currentSessionId = ReadCurrentSessionId();
        private static int ReadCurrentSessionId()
        {
            try { using (Process current = Process.GetCurrentProcess()) return current.SessionId; } catch { return -1; }
        }
        internal static int SessionId
        {
            get { return currentSessionId; }
        }
        internal static bool Interactive
        {
            get { return Environment.UserInteractive && currentSessionId > 0; }
        }

        internal static int Run(string path)
        {
            return 3;
        }

        /// <summary>
        /// Reparse points such as junctions or symbolic links are refused with IOException. The new
        /// ACL is protected, so inherited rules are dropped. It sets the current user as owner and
        /// grants full control only to that user and LocalSystem, inherited by subfolders and
        /// files.
        /// </summary>
        internal static void PrivateDirectory(string path)
        {
            Directory.CreateDirectory(path);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException();
            DirectorySecurity security = new DirectorySecurity(); security.SetAccessRuleProtection(true, false);
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            {
                security.SetOwner(current.User);
                foreach (SecurityIdentifier sid in new[] { current.User, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
                    security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                        AccessControlType.Allow));
            }
            Directory.SetAccessControl(path, security);
        }
        /// <summary>
        /// Returns 0 on success, 3 if request.bin already exists, and 2 for any exception.
        /// </summary>
        internal static int Prepare(string receipt, string isolatedQaRoot = null)
        {
            try
            {
                string root = isolatedQaRoot ?? Root;
                PrivateDirectory(root);
                string request = Path.Combine(root, "request.bin");
                if (File.Exists(request)) return 3;
                string nonce = Guid.NewGuid().ToString("N");
                DateTime expiresUtc = DateTime.UtcNow.AddHours(24);
                // The round-trip "o" format lets Open parse the expiry back exactly.
                string expires = expiresUtc.ToString("o");
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(4096))
                {
                    // Keeps the generated key out of the machine's key-container store.
                    rsa.PersistKeyInCsp = false;
                    byte[] privateXml = Encoding.UTF8.GetBytes(rsa.ToXmlString(true));
                    // LocalMachine scope ties the blob to this machine rather than to the user, so
                    // who can read key.dpapi rests on the directory ACL above. The plaintext XML
                    // is zeroed even if the write fails.
                    try { File.WriteAllBytes(Path.Combine(root, "key.dpapi"), ProtectedData.Protect(privateXml, null, DataProtectionScope.LocalMachine)); }
                    finally { Array.Clear(privateXml, 0, privateXml.Length); }
                    string sid; using (WindowsIdentity current = WindowsIdentity.GetCurrent()) sid = current.User.Value;
                    var state = new { nonce = nonce, expires_utc = expires, sid = sid };
                    File.WriteAllText(Path.Combine(root, "state.json"), Program.Json.Serialize(state));
                    // The receipt's parent directory is created first, and the receipt is written
                    // as UTF-8 without a byte-order mark.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(receipt)));
                    File.WriteAllText(receipt, Program.Json.Serialize(new { ok = true, nonce = nonce, expires_utc = expires,
                                                                             sid = state.sid, public_xml = rsa.ToXmlString(false),
                                                                             private_key_scope = "LocalMachine + ACL user/SYSTEM", vault_written = false }), new UTF8Encoding(false));
                }
                return 0;
            }
            catch { return 2; }
        }
        /// <summary>
        /// Outside an isolated root, this refuses to run unless the process is interactive. A state
        /// file missing the "sid" or "expires_utc" key throws KeyNotFoundException from the
        /// dictionary indexer.
        /// </summary>
        internal static Dictionary<string, object> Open(string isolatedQaRoot = null)
        {
            if (isolatedQaRoot == null && !Interactive) throw new InvalidDataException("interactive");
            string root = isolatedQaRoot ?? Root;
            var state = Program.Json.DeserializeObject(File.ReadAllText(Path.Combine(root, "state.json"))) as Dictionary<string, object>;
            string sid; using (WindowsIdentity current = WindowsIdentity.GetCurrent()) sid = current.User.Value;
            if (state == null || Convert.ToString(state["sid"]) != sid ||
                DateTime.Parse(Convert.ToString(state["expires_utc"])).ToUniversalTime() < DateTime.UtcNow)
                throw new InvalidDataException("expired");
            byte[] xml = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(root, "key.dpapi")), null,
                                                 DataProtectionScope.LocalMachine), plain = null;
            try
            {
                using (var rsa = new RSACryptoServiceProvider(4096))
                {
                    rsa.PersistKeyInCsp = false; rsa.FromXmlString(Encoding.UTF8.GetString(xml));
                    byte[] encrypted = File.ReadAllBytes(Path.Combine(root, "request.bin"));
                    // A 4096-bit RSA key always produces 512-byte ciphertext. Passing true to
                    // Decrypt selects OAEP padding.
                    if (encrypted.Length != 512) throw new InvalidDataException();
                    plain = rsa.Decrypt(encrypted, true);
                }
                var request = Program.Json.DeserializeObject(Encoding.UTF8.GetString(plain)) as Dictionary<string, object>;
                if (request == null || Convert.ToString(request["nonce"]) != Convert.ToString(state["nonce"])) throw new InvalidDataException();
                return request;
            }
            finally
            {
                // The decrypted key XML and request plaintext are zeroed whether or not decryption
                // and the nonce check succeed.
                Array.Clear(xml, 0, xml.Length);
                if (plain != null) Array.Clear(plain, 0, plain.Length);
            }
        }
        internal static void Finish(object receipt)
        {
            // Always uses Root, even when Prepare and Open were given an isolated root.
            // result.json is written before the deletions. File.Delete does not throw for a
            // missing file, and removing request.bin lets Prepare run again.
            File.WriteAllText(Path.Combine(Root, "result.json"), Program.Json.Serialize(receipt), new UTF8Encoding(false));
            foreach (string file in new[] { "request.bin", "key.dpapi", "state.json" }) File.Delete(Path.Combine(Root, file));
        }
    }
}
