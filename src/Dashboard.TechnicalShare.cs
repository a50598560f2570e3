/*
 * Creates read-only share credentials through an admin endpoint, downloads and validates the feed
 * JSON schema, and keeps a share panel's controls in step with a ReadShareSession. CreateReadShare
 * posts name, level and days with the admin token, then passes the returned endpoint and read
 * token to session.Created. TechnicalShare's handlers flip the session's reveal flag and call
 * session.Changed, while Refresh rewrites the text boxes and the notice from the session. Schema
 * downloads go through DownloadTechnicalSchema. Outside test mode the file goes to a path the user
 * picks; in test mode it goes to the QA path and URL, and the outcome is recorded in qaSchemaSaved
 * and qaSchemaFinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace FenveBex {
    internal sealed partial class Dashboard : Form {
        private async Task CreateReadShare(ReadShareSession session, string name, string level, int days) {
            if (session.Closed || disposed) {
                return;
            }
            string adminKey = FeedClient.Token(adminToken);
            object response = Program.Json.DeserializeObject(await FeedClient.Request(adminUrl, adminKey, "POST", new { name, level, days }, test, ""));
            // The session and disposed checks are repeated after the await because the session can
            // close, or the form be disposed, while the request runs; in either case the response
            // is dropped and Created is not called.
            if (session.Closed || disposed) {
                return;
            }
            string endpoint = FeedClient.Endpoint(S(Get(response, "url")), test).AbsoluteUri;
            string readToken = FeedClient.Token(S(Get(response, "token")));
            // A response whose read token equals the admin key is rejected with
            // InvalidDataException, so the admin credential is never handed to the session as a
            // read token.
            if (readToken == adminKey) {
                throw new InvalidDataException();
            }
            session.Created(endpoint, readToken);
        }

        private async Task DownloadTechnicalSchema(string path, string qaUrl = null) {
            string url = FeedSchema;
            // A caller-supplied URL replaces the schema URL only in test mode and only when it is
            // a loopback address; anything else throws before any download starts.
            if (qaUrl != null) {
                Uri qa = FeedClient.Endpoint(qaUrl, test);
                if (!test || !qa.IsLoopback) {
                    throw new InvalidDataException();
                }
                url = qa.AbsoluteUri;
            }
            byte[] data = await Program.Download(url, 262144, 5000);
            object schema = Program.Json.DeserializeObject(Encoding.UTF8.GetString(data));
            // Only a JSON object carrying a "$schema" key is accepted. An array, a scalar or an
            // object without that key throws, and because the write comes after this check, a
            // rejected download leaves the file at path untouched.
            if (!(schema is Dictionary<string, object>) || Get(schema, "$schema") == null) {
                throw new InvalidDataException();
            }
            File.WriteAllBytes(path, data);
        }

        private sealed class TechnicalShare {
            public FlowLayoutPanel content;
            public TextBox endpoint;
            public TextBox token;
            public Label notice;
            public Button reveal;
            public TextBox example;
            public Label downloadStatus;
            public Dashboard owner;
            public ReadShareSession session;
            public TechnicalShare() {
            }

            public void ToggleContent(object sender, EventArgs e) {
                content.Visible = !content.Visible;
            }

            public void ToggleReveal(object sender, EventArgs e) {
                // Nothing happens on a closed session or an empty read token, which matches
                // Refresh disabling the reveal button when ReadToken is empty.
                if (session.Closed || session.ReadToken.Length == 0) {
                    return;
                }
                session.Revealed = !session.Revealed;
                session.Changed();
            }

            public void CopyCurl(object sender, EventArgs e) {
                owner.CopyTechnical(owner.ShareCurl(session));
            }

            public void CopyFetch(object sender, EventArgs e) {
                owner.CopyTechnical(owner.ShareFetch(session));
            }

            public void Refresh() {
                // Once the panel is disposed or the session closed, the controls keep their last
                // text instead of being written.
                if (content.IsDisposed || session.Closed) {
                    return;
                }
                endpoint.Text = session.Endpoint;
                token.Text = owner.ReadShareToken(session);
                example.Text = owner.ShareCurl(session) + "\r\n\r\n" + owner.ShareFetch(session);
                reveal.Enabled = session.ReadToken.Length > 0;
                reveal.Text = session.Revealed ? owner.T("Ocultar token de leitura", "Hide read token", "読み取りトークンを隠す") : owner.T("Revelar token de leitura", "Reveal read token", "読み取りトークンを表示");
                // The session's own notice, such as a copy confirmation, follows the state text.
                notice.Text = (session.Revealed ? owner.T("Token de leitura revelado: os exemplos e a cópia o incluem.", "Read token revealed: examples and copies include it.", "読み取りトークンを表示中。コードとコピーに含まれます。") : owner.T("MASKED · os exemplos copiam apenas SEU_TOKEN. Só o token recém-criado pode ser revelado nesta sessão.", "MASKED · examples copy only YOUR_TOKEN. Only the token just created can be revealed in this session.", "MASKED · コピーにはYOUR_READ_TOKENのみ。今回作成した読み取りトークンだけ表示できます。")) + (session.Notice.Length > 0 ? " " + session.Notice : "");
            }

            public async void DownloadSchema(object sender, EventArgs e) {
                // Test mode skips the save dialog and writes to the configured QA path, reporting
                // into the same status label.
                if (owner.test) {
                    await owner.QaTechnicalDownloadButton(downloadStatus);
                    return;
                }
                using (SaveFileDialog dialog = new SaveFileDialog {
                    Filter = "JSON Schema (*.json)|*.json",
                    FileName = "feed-v1.schema.json",
                    AddExtension = true,
                    DefaultExt = "json"
                }) {
                    if (dialog.ShowDialog(owner) != DialogResult.OK) {
                        return;
                    }
                    Button button = (Button)sender;
                    // The button stays disabled while the download runs so it cannot be started
                    // twice. The IsDisposed checks matter because the form may close during the
                    // await.
                    button.Enabled = false;
                    try {
                        await owner.DownloadTechnicalSchema(dialog.FileName);
                        if (!downloadStatus.IsDisposed) {
                            downloadStatus.Text = owner.T("Schema salvo", "Schema saved", "スキーマを保存しました");
                        }
                    } catch {
                        if (!downloadStatus.IsDisposed) {
                            downloadStatus.Text = owner.T("Não foi possível baixar o schema", "Could not download schema", "スキーマを保存できません");
                        }
                    } finally {
                        if (!button.IsDisposed) {
                            button.Enabled = true;
                        }
                    }
                }
            }
        }

        // Whether the last test-mode schema download wrote its file.
        private bool qaSchemaSaved;

        private async Task QaTechnicalDownloadButton(Label status) {
            // Both flags are cleared first so a stale result from an earlier run is not read.
            // Empty QA settings count as a failure, and the finally block sets qaSchemaFinished
            // and updates the label whatever the outcome.
            qaSchemaFinished = false;
            qaSchemaSaved = false;
            try {
                try {
                    if (qaSchemaUrl.Length == 0 || qaSchemaPath.Length == 0) {
                        throw new InvalidDataException();
                    }
                    await DownloadTechnicalSchema(qaSchemaPath, qaSchemaUrl);
                    qaSchemaSaved = true;
                } catch {
                    qaSchemaSaved = false;
                }
            } finally {
                qaSchemaFinished = true;
                if (!status.IsDisposed) {
                    status.Text = qaSchemaSaved ? T("Schema salvo", "Schema saved", "スキーマを保存しました") : "QA: download rejected";
                }
            }
        }
    }
}
