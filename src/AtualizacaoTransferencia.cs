/*
 * Downloads a file over HTTP into a sibling ".parcial" file, resuming from that file's length with
 * a Range request, and replaces the destination only after a SHA-256 and size check passes. Baixar
 * makes at most two attempts. Each attempt uses Confere to check the destination and the partial
 * file, calls Receber only when the bytes are still needed, then verifies again. Receber validates
 * the status, Content-Range and Content-Encoding before writing. One IProgress sink receives
 * stage, position, total and rate reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenveBex
{
    internal static class AtualizacaoTransferencia
    {
        /// <summary>
        /// Truncates the file to zero bytes, or creates it, so the next download starts from byte
        /// zero.
        /// </summary>
        private static void RecrearParcial(string caminho)
        {
            using (File.Open(caminho, FileMode.Create, FileAccess.Write, FileShare.None)) { }
        }

        /// <summary>
        /// Returns true only when the file exists, is non-empty, is at most limite bytes and its
        /// SHA-256 matches hash. The token can only stop the task from starting; it does not
        /// interrupt hashing that is already running.
        /// </summary>
        private static Task<bool> Confere(
            string caminho,
            string hash,
            int limite,
            CancellationToken cancelar,
            IProgress<AtualizacaoMedicao> medicao)
        {
            return Task.Run(() =>
            {
                if (!File.Exists(caminho)) return false;
                using (FileStream entrada = File.OpenRead(caminho))
                using (SHA256 sha = SHA256.Create())
                {
                    if (entrada.Length == 0 || entrada.Length > limite) return false;
                    if (medicao != null)
                        medicao.Report(new AtualizacaoMedicao(
                            EtapaTransferencia.Verificando, 0, entrada.Length, 0));
                    // BitConverter yields uppercase pairs joined by dashes. Stripping the dashes
                    // gives plain hex, and the case-insensitive comparison also accepts a
                    // lowercase expected digest.
                    string calculado = BitConverter.ToString(sha.ComputeHash(entrada))
                        .Replace("-", "");
                    if (medicao != null)
                        medicao.Report(new AtualizacaoMedicao(
                            EtapaTransferencia.Verificando,
                            entrada.Length, entrada.Length, 0));
                    return String.Equals(calculado, hash,
                        StringComparison.OrdinalIgnoreCase);
                }
            }, cancelar);
        }

        /// <summary>
        /// The first failure of a handled kind loops once more, and the second rethrows it. A
        /// timeout on the second attempt becomes TimeoutException. medicao is reported below
        /// without a null check, so the caller must supply it.
        /// </summary>
        internal static async Task Baixar(
            string url,
            string destino,
            string hash,
            int limite,
            CancellationToken cancelar,
            IProgress<AtualizacaoMedicao> medicao,
            int prazoMs = 20000)
        {
            string parcial = destino + ".parcial";
            for (int tentativa = 1; ; tentativa++)
            {
                cancelar.ThrowIfCancellationRequested();
                try
                {
                    if (await Confere(destino, hash, limite, cancelar, medicao)
                        .ConfigureAwait(false))
                        return;

                    // The resume offset is the partial file's length. A partial larger than limite
                    // can never verify, so it is emptied first.
                    long inicio = File.Exists(parcial)
                        ? new FileInfo(parcial).Length : 0;
                    if (inicio > limite)
                    {
                        RecrearParcial(parcial);
                        inicio = 0;
                    }
                    medicao.Report(new AtualizacaoMedicao(
                        tentativa == 1
                            ? EtapaTransferencia.Baixando
                            : EtapaTransferencia.Retomando,
                        inicio, 0, 0));
                    // A non-empty partial that already verifies, for example one completed before
                    // a failed move, is not downloaded again. This check passes no sink, so it
                    // stays silent.
                    if (!(inicio > 0 && await Confere(
                        parcial, hash, limite, cancelar, null).ConfigureAwait(false)))
                        await Receber(
                            url, parcial, inicio, limite, cancelar, medicao, prazoMs)
                            .ConfigureAwait(false);
                    // A mismatch empties the partial, so the retry downloads everything instead of
                    // resuming after bad bytes.
                    if (!await Confere(parcial, hash, limite, cancelar, medicao)
                        .ConfigureAwait(false))
                    {
                        RecrearParcial(parcial);
                        throw new InvalidDataException();
                    }
                    // A cancellation arriving after verification still stops before the
                    // destination is touched. File.Replace needs an existing target, so a first
                    // install uses File.Move.
                    cancelar.ThrowIfCancellationRequested();
                    if (File.Exists(destino))
                        File.Replace(parcial, destino, null);
                    else
                        File.Move(parcial, destino);
                    break;
                }
                catch (WebException)
                {
                    // Each handler checks the caller's token first, so a user cancellation
                    // surfaces as OperationCanceledException instead of being retried.
                    cancelar.ThrowIfCancellationRequested();
                    if (tentativa >= 2) throw;
                }
                catch (OperationCanceledException)
                {
                    cancelar.ThrowIfCancellationRequested();
                    if (tentativa >= 2) throw new TimeoutException();
                }
                catch (InvalidDataException)
                {
                    cancelar.ThrowIfCancellationRequested();
                    if (tentativa >= 2) throw;
                }
                catch (IOException)
                {
                    cancelar.ThrowIfCancellationRequested();
                    if (tentativa >= 2) throw;
                }
            }
        }

        private static async Task Receber(
            string url,
            string parcial,
            long inicio,
            int limite,
            CancellationToken cancelar,
            IProgress<AtualizacaoMedicao> medicao,
            int prazoMs)
        {
            HttpWebRequest requisicao =
                (HttpWebRequest)WebRequest.Create(url);
            // Redirects are not followed, so any final status other than 200 or 206 ends in an
            // exception. Requesting identity encoding keeps the received bytes equal to the hashed
            // content.
            requisicao.Proxy = null;
            requisicao.AllowAutoRedirect = false;
            requisicao.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            if (inicio > 0) requisicao.AddRange(inicio);
            // prazo combines the caller's token with a timeout. When it fires, the registration
            // aborts the request, which also ends a pending GetResponseAsync.
            using (CancellationTokenSource prazo =
                CancellationTokenSource.CreateLinkedTokenSource(cancelar))
            using (prazo.Token.Register(requisicao.Abort))
            {
                // This first window covers waiting for headers. The loop restarts it before every
                // read, so it acts as an inactivity limit rather than a total one.
                prazo.CancelAfter(prazoMs);
                HttpWebResponse resposta;
                try
                {
                    resposta =
                        (HttpWebResponse)await requisicao.GetResponseAsync()
                            .ConfigureAwait(false);
                }
                catch (WebException erro)
                {
                    HttpWebResponse respostaErro =
                        erro.Response as HttpWebResponse;
                    using (respostaErro)
                    {
                        // A 416 on a resume means the partial's length no longer fits this file,
                        // so it is emptied and the retry starts at zero.
                        if (respostaErro != null && inicio > 0 &&
                            respostaErro.StatusCode ==
                            HttpStatusCode.RequestedRangeNotSatisfiable)
                            RecrearParcial(parcial);
                    }
                    throw;
                }
                using (resposta)
                {
                    // Any compression would make the stored bytes differ from the hashed content,
                    // so only absent or identity encoding is accepted.
                    string codificacao =
                        resposta.Headers[HttpResponseHeader.ContentEncoding];
                    if (!String.IsNullOrEmpty(codificacao) &&
                        !codificacao.Equals("identity",
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException();
                    long tamanho = resposta.ContentLength;
                    // 206 is accepted only for a resume. 200 means the range was ignored, so
                    // inicio drops to zero and the file is rewritten. Any other status fails.
                    if (resposta.StatusCode == HttpStatusCode.PartialContent &&
                        inicio > 0)
                    {
                        Match contrato = Regex.Match(
                            resposta.Headers[HttpResponseHeader.ContentRange] ?? "",
                            @"^bytes (\d+)-(\d+)/(\d+)$");
                        long inicioContrato, fimContrato, totalContrato;
                        // Example: inicio 1000 requires "bytes 1000-4999/5000" and, if present,
                        // Content-Length 4000. tamanho then becomes 5000, so it matches atual,
                        // which counts from the start of the file.
                        if (!contrato.Success ||
                            !Int64.TryParse(contrato.Groups[1].Value,
                                out inicioContrato) ||
                            !Int64.TryParse(contrato.Groups[2].Value,
                                out fimContrato) ||
                            !Int64.TryParse(contrato.Groups[3].Value,
                                out totalContrato) ||
                            inicioContrato != inicio ||
                            fimContrato != totalContrato - 1 ||
                            totalContrato <= inicio ||
                            (tamanho >= 0 &&
                             tamanho != totalContrato - inicio))
                        {
                            RecrearParcial(parcial);
                            throw new InvalidDataException();
                        }
                        tamanho = totalContrato;
                    }
                    else if (resposta.StatusCode == HttpStatusCode.OK)
                        inicio = 0;
                    else
                        throw new InvalidDataException();
                    // tamanho is -1 when the length is unknown, which skips this check. The loop
                    // still enforces limite.
                    if (tamanho > limite)
                        throw new InvalidDataException();

                    using (Stream entrada = resposta.GetResponseStream())
                    using (FileStream arquivo = new FileStream(parcial,
                        inicio > 0 ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, 8192, true))
                    {
                        byte[] dados = new byte[8192];
                        Stopwatch tempo = Stopwatch.StartNew();
                        long atual = inicio;
                        // Starting at -100 makes the first chunk report at once. Later reports are
                        // at least 100 ms apart, except the one for the final byte.
                        long ultimoRelatorioMs = -100;
                        while (true)
                        {
                            prazo.CancelAfter(prazoMs);
                            int lido = await entrada.ReadAsync(
                                dados, 0, dados.Length, prazo.Token)
                                .ConfigureAwait(false);
                            if (lido == 0) break;
                            atual += lido;
                            if (atual > limite ||
                                (tamanho > 0 && atual > tamanho))
                                throw new InvalidDataException();
                            // The write uses only the caller's token, so the read timeout cannot
                            // interrupt a write.
                            await arquivo.WriteAsync(
                                dados, 0, lido, cancelar)
                                .ConfigureAwait(false);
                            if (tempo.ElapsedMilliseconds - ultimoRelatorioMs >= 100 ||
                                atual == tamanho)
                            {
                                ultimoRelatorioMs = tempo.ElapsedMilliseconds;
                                // The rate counts only bytes received in this call. The 0.001 s
                                // floor avoids dividing by zero; for example, 4000 bytes after 0.5
                                // s reports 8000.
                                medicao.Report(new AtualizacaoMedicao(
                                    EtapaTransferencia.Baixando, atual, tamanho,
                                    (atual - inicio) /
                                        Math.Max(0.001, tempo.Elapsed.TotalSeconds)));
                            }
                        }
                        // A short body leaves the received bytes in the partial, so Baixar's retry
                        // resumes from there. With an unknown length, only an empty result is
                        // rejected.
                        if (atual == 0 ||
                            (tamanho > 0 && tamanho != atual))
                            throw new IOException();
                    }
                }
            }
        }
    }
}
